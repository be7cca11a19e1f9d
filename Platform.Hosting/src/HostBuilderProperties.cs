/*
 * Defines five string constants, each equal to its own name, so callers share one spelling for
 * each property key.
 */
namespace Platform.Hosting
{
    public class HostBuilderProperties
    {
        public const string DefaultOptions = "DefaultOptions";
        public const string Configuration = "Configuration";
        public const string MainAssembly = "MainAssembly";
        public const string Arguments = "Arguments";
        public const string Registrations = "Registrations";
    }
}
