/*
 * Sets the target host names on the object the slave's Clone returns, cast to
 * MessageBusTopicSlave, and returns it typed as T for chaining.
 */
using Platform.MessageBus.CodeGen;
namespace Platform.MessageBus
{
    public static class IMessageBusTopicSlaveExtensions
    {
        public static T To<T>(this T slave, params string[] hostFullNames) where T : IMessageBusTopicSlave
        {
            var instance = (T)slave.Clone();
            ((MessageBusTopicSlave)(object)instance).To = hostFullNames;
            return instance;
        }
    }
}
