/*
 * Describes a query request: a filter string, orderings, includes and optional paging bounds.
 */
namespace Platform.Asp
{
    public class DbContextRestSelection
    {
        public string Where { get; set; }

        public string[] Order { get; set; }

        public string[] Include { get; set; }

        public int? Skip { get; set; }

        public int? Take { get; set; }
    }
}
