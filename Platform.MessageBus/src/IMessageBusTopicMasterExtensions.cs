/*
 * Fluent setters for topic masters. Each one clones the master, casts the clone to
 * MessageBusTopicMaster to set Timeout or To, and returns the clone typed as T. The cast throws if
 * Clone returns anything else.
 */
using Platform.MessageBus.CodeGen;
using System;

namespace Platform.MessageBus
{
	public static class IMessageBusTopicMasterExtensions
	{
        public static T Timeout<T>(this T master, TimeSpan? timeout) where T : IMessageBusTopicMaster
        {
            var instance = (T)master.Clone();
            ((MessageBusTopicMaster)(object)instance).Timeout = timeout;
            return instance;
        }

        public static T To<T>(this T master, params string[] hostFullName) where T : IMessageBusTopicMaster
        {
            var instance = (T)master.Clone();
            ((MessageBusTopicMaster)(object)instance).To = hostFullName;
            return instance;
        }
    }
}
