/*
 * Assembly-level attribute, at most one per assembly, carrying a single name string.
 */
namespace Platform.Hosting
{
    [System.AttributeUsage(System.AttributeTargets.Assembly, Inherited = false)]
    public class ServiceNameAttribute : System.Attribute
    {
        public ServiceNameAttribute(string name)
        {
            Name = name;
        }
        
        public string Name { get; }
    }
}
