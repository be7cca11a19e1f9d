/*
 * Carries queried entities together with a total count and a filtered count.
 */
using System.Linq;

namespace Platform.Asp.Implementation {
    public class DbContextRestResult<TEntity> {
        public int TotalCount { get; set; }
        public int FilterCount { get; set; }
        public IQueryable<TEntity> Entities { get; set; }
    }
}
