/*
 * String keys under which IHostBuilderExtensions stores shared state in hostBuilder.Properties,
 * such as the main assembly and registrations.
 */
namespace Platform.Hosting
{
    public class HostBuilderKeys
    {
        public const string MainAssembly = "MainAssembly";
        public const string Arguments = "Arguments";
        public const string DefaultSettings = "DefaultSettings";
        public const string Registrations = "Registrations";
        public const string Assemblies = "Assemblies";
    }
}
