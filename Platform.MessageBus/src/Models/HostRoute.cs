namespace Platform.MessageBus.Models
{
    /// <summary>
    /// One way to reach a host: the hosts passed on the way (nearest last) and the summed cost.
    /// Equal when both the names, in order, and the cost are equal.
    /// </summary>
    public class HostRoute : IEquatable<HostRoute>
    {
        public string[] RouteFullNames { get; set; } = Array.Empty<string>();
        public double Cost { get; set; }

        public bool Equals(HostRoute? other) => other is not null && Cost == other.Cost && (RouteFullNames ?? Array.Empty<string>()).SequenceEqual(other.RouteFullNames ?? Array.Empty<string>());

        public override bool Equals(object? obj) => Equals(obj as HostRoute);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Cost);
            foreach (var name in RouteFullNames ?? Array.Empty<string>()) hash.Add(name);
            return hash.ToHashCode();
        }

        public override string ToString() => $"{string.Join(" > ", RouteFullNames ?? Array.Empty<string>())} ({Cost})";
    }
}
