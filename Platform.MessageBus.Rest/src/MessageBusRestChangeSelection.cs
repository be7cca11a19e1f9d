/*
 * Builds a string key from the inherited Where pairs and caches it, joining them as key=value
 * separated by semicolons.
 */
using System.Linq;

namespace Platform.MessageBus.Rest
{
    public class MessageBusRestChangeSelection : MessageBusRestQuerySelection
    {
        private string _Key;
        public string Name { get; set; }

        public string GetQueryKey()
        {
            if (Where == null)
            {
                return null;
            }
            // Built on the first call and reused afterwards; for example, a=1 and b=null give
            // "a=1;b=nothing".
            if (_Key == null)
            {
                _Key = string.Join(";", Where.Select(w => w.Key + "=" + (w.Value ?? "nothing")));
            }
            return _Key;
        }
    }
}
