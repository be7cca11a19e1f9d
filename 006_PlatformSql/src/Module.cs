using Platform.DependencyInjection;

namespace Platform.Sql;

/// <summary>
/// Carries no members; it exists so the assembly can be referenced by its module type.
/// </summary>
public class Module
{
    public Module()
    {
    }
}
