/*
 * Result of a selection query: two counts and the selected entities.
 */
using System.Linq;

namespace Platform.Asp
{
    public class DbContextRestResult<TEntity>
    {
        public int TotalCount { get; set; }

        public int FilterCount { get; set; }

        public IQueryable<TEntity> Entities { get; set; }
    }
}
