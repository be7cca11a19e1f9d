namespace Platform.Mail.Options
{
    using System.Collections.Generic;
    using DependencyInjection;


    /// <summary>
    /// E-mail options.
    /// </summary>
    /// <seealso cref="Dictionary{TKey, TValue}" />
    [OptionsRegistration("EMail")]
    public class EMailOptions : Dictionary<string, EMailSettings>
    {
    }
}
