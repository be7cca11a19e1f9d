/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace Platform.Hosting.Tasks
{
	internal class JsonConfigurationSource
	{
		/// <inheritdoc />
		public JsonConfigurationSource()
		{
		}
	}
}
