/*
 * Query selection whose where filter is a string-to-string dictionary.
 */
using System.Collections.Generic;

namespace Platform.MessageBus.Rest {
    public class MessageBusRestQuerySelection {
        public Dictionary<string, string> Where { get; set; }
    }
}
