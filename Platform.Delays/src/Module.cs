using Platform.DependencyInjection;

namespace Platform.Delays
{
	[GenerateRegistrations(false)]
	public static partial class Module { }
}
