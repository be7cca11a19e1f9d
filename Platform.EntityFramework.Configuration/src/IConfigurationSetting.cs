/*
 * Declares a name/value setting contract, marked obsolete in favour of IConfigurationOption.
 */
namespace Platform.EntityFramework.Configuration
{
    [Obsolete("Use IConfigurationOption")]
    public interface IConfigurationSetting
    {
        string Name { get; set; }

        string Value { get; set; }
    }
}
