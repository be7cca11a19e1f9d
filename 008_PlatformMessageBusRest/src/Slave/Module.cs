using Platform.DependencyInjection;

namespace Platform.MessageBus.Rest.Slave
{
    public class Module
    {
        public Module() { }
    }
}
