/*
 * One stored configuration entry: a key name and its value.
 */
namespace Platform.EntityFramework.Configuration
{
    public interface IConfigurationOption
    {
        string Name  { get; set; }
        string Value { get; set; }
    }
}
