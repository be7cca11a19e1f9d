using Platform.DependencyInjection;

namespace Platform.Services.Options
{
    /// <summary>
    /// Provides configuration options for the <see cref="AccessCodeGeneratorService"/>.
    /// </summary>
    [OptionsRegistration("TokenGenerator")]
    public class AccessCodeGeneratorOptions
    {
        /// <summary>
        /// Gets or sets the length of the generated pattern.
        /// </summary>
        public int Length { get; set; } = 6;

        /// <summary>
        /// Gets or sets the input character set to use to generate the pattern.
        /// </summary>
        public string Characters { get; set; } = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    }
}
