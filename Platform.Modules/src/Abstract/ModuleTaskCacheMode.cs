/*
 * Two values, Eager and Lazy; Eager is zero, so it is the default.
 */
namespace Platform.Modules.Abstract
{
    public enum ModuleTaskCacheMode
    {
        Eager,
        Lazy
    }
}
