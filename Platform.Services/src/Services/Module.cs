using Platform.DependencyInjection;

namespace Platform.Services
{
	[GenerateRegistrations(false)]
	public static partial class Module
	{
	}
}
