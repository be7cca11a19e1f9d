/*
 * Binds the "EMail" configuration section as named email server settings, keyed by server name.
 */
using System.Collections.Generic;
using Platform.DependencyInjection;

namespace Platform.Mail
{
    [OptionsRegistration( "EMail" )]
    public class EMailOptions : Dictionary<string, EMailSettings>
    {
        public EMailOptions()
        {
        }
    }
}
