using Platform.DependencyInjection;

namespace Platform.MessageBus.Rest.Slave
{
    /// <summary>
    /// The generated ConfigureServices registers the subject handlers from their attributes.
    /// </summary>
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
}
