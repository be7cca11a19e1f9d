/*
 * Describes a query request: a filter expression, ordering, related data to include and optional
 * skip/take bounds.
 */
namespace Platform.Asp.Implementation {
    public class DbContextRestSelection {
        public string Where { get; set; }
        public string[] Order { get; set; }
        public string[] Include { get; set; }
        public int? Skip { get; set; }
        public int? Take { get; set; }
    }
}
