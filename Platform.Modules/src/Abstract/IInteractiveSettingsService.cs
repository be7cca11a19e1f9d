/*
 * Exposes one configuration provider from the Microsoft.Extensions.Configuration abstractions.
 */
using Microsoft.Extensions.Configuration;

namespace Platform.Modules.Abstract
{
    public interface IInteractiveSettingsService
    {
        IConfigurationProvider GetProvider();
    }
}
