using System.Collections.Generic;

namespace Platform.Variables.Models
{
    /// <summary>
    /// A variable taken from a text: the matched texts (Captures), their parsed values (Values)
    /// and their formatted results (Results).
    /// </summary>
    public class ExtractionVariable
    {
        public ExtractionVariable(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public List<object> Captures { get; } = new();
        public List<object> Values { get; } = new();
        public List<object> Results { get; } = new();
    }
}
