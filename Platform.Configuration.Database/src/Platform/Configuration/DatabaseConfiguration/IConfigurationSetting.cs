/*
 * Describes one stored setting as a mutable name and value pair.
 */
namespace Platform.Configuration.DatabaseConfiguration {
    public interface IConfigurationSetting {
        string Name { get; set; }
        string Value { get; set; }
    }
}
