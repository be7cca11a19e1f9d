using System;

namespace Platform.MessageBus.Abstract
{
    /// <summary>
    /// Get a list of message types that are published on the pub/sub
    /// </summary>
    public interface IMessageBusTypes {
		
        /// <summary>
        /// Get their types
        /// </summary>
        Type[] GetTypes();
    }
}
