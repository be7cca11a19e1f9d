namespace Platform.Comparison
{
    /// <summary>
    /// Arrays are equal when both are null, or have the same length and equal items in order.
    /// </summary>
    public class ArrayEqualityComparer<T> : IEqualityComparer<T[]>
    {
        public bool Equals(T[]? x, T[]? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return x.SequenceEqual(y);
        }

        public int GetHashCode(T[] obj)
        {
            var hash = new HashCode();
            foreach (var item in obj) hash.Add(item);
            return hash.ToHashCode();
        }
    }
}
