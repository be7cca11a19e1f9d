/*
 * An equality comparer for Guid keys that delegates both equality and hashing to Guid itself,
 * matching the default comparer's results.
 */
namespace Platform.Services
{
    using System;
    using System.Collections.Generic;

    public class GuidComparerService : IEqualityComparer<Guid>
    {
        public bool Equals(Guid x, Guid y)
        {
            var result = x.Equals(y);
            return result;
        }

        public int GetHashCode(Guid obj)
        {
            var result = obj.GetHashCode();
            return result;
        }
    }
}
