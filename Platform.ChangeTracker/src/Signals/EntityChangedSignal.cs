using System.Diagnostics.CodeAnalysis;

namespace Platform.ChangeTracker.Signals
{
    /// <summary>
    /// Signal that properties of an entity entry changed
    /// </summary>
    /// <param name="EntityEntry">Entry whose properties changed</param>
    /// <param name="PropertyNames">Names of the properties that changed</param>
    public record EntityChangedSignal(IEntityEntry EntityEntry, [NotNull] string[] PropertyNames);
}
