/*
 * Subscription request that adds a key/value where filter and an include-changes flag to the base
 * request, and derives a cached string key from them. Its constructors pass tags to the base and
 * build Where only when pairs are given.
 */
using Platform.MessageBus.CodeGen;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Platform.MessageBus.Rest {
    public class MessageBusRestSubscriptionRequest : MessageBusSubscriptionRequest {
        public MessageBusRestSubscriptionRequest()
            : base() {
        }

        public MessageBusRestSubscriptionRequest(params string[] tags)
            : base(tags) {
        }

        /// <summary>
        /// An empty pair list leaves Where null, so GetQueryKey returns null; duplicate keys make
        /// ToDictionary throw.
        /// </summary>
        public MessageBusRestSubscriptionRequest(params (string Key, string Value)[] where) {
            if (where.Length > 0) {
                Where = where.ToDictionary(w => w.Key, w => w.Value);
            }
        }

        public MessageBusRestSubscriptionRequest(string tag, params (string Key, string Value)[] where)
            : base(tag) {
            if (where.Length > 0) {
                Where = where.ToDictionary(w => w.Key, w => w.Value);
            }
        }

        public bool IncludeChanges { get; set; }

        public Dictionary<string, string> Where { get; set; }

        private string _QueryKey;

        /// <summary>
        /// Returns null while Where is null; otherwise it builds the key once and caches it, so
        /// later edits to Where or IncludeChanges are not reflected. Pairs appear in the
        /// dictionary's enumeration order. Example: IncludeChanges false and Where {a=1, b=null}
        /// give "data:False;where:a=1,b=none;".
        /// </summary>
        public string GetQueryKey() {
            if (Where == null) {
                return null;
            }
            if (_QueryKey == null) {
                StringBuilder builder = new();
                builder.Append($"data:{IncludeChanges};");
                if (Where != null) {
                    builder.Append($"where:{string.Join(",", Where.Select(w => $"{w.Key}={w.Value ?? "none"}"))};");
                }
                _QueryKey = builder.ToString();
            }
            return _QueryKey;
        }
    }
}
