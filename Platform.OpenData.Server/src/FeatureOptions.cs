/*
 * Options class with one HttpsRedirect flag, registered through OptionsRegistration.
 */
using Platform.DependencyInjection;

namespace Platform.OpenData.Server
{
    [OptionsRegistration(":App")]
    public class FeatureOptions
    {
        public bool HttpsRedirect { get; set; }
    }
}
