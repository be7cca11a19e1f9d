/*
 * A string comparer that delegates equality to the IsEqualToAfterTrim extension.
 */
namespace Platform.Services
{
    using System.Collections.Generic;

    public class StringComparerIgnoreCaseAndTrimService : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            var result = x.IsEqualToAfterTrim(y);
            return result;
        }

        public int GetHashCode(string obj)
        {
            // Hashes the trimmed, lowercased form of the string; null hashes to 0.
            var result = obj?.Trim().ToLower().GetHashCode() ?? 0;
            return result;
        }
    }
}
