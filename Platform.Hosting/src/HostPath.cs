using System.Linq;

namespace Platform.Hosting
{
    /// <summary>
    /// Host names are paths of the form service:host:instance.
    /// </summary>
    public static class HostPath
    {
        /// <summary>
        /// Joins the parts with ':' and leaves out null or empty ones, e.g. ("Shop", "PC1", "") gives "Shop:PC1".
        /// </summary>
        public static string Join(params string?[] parts) => string.Join(":", parts.Where(p => !string.IsNullOrEmpty(p)));
    }
}
