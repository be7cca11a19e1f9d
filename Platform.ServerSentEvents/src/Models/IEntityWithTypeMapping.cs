namespace Platform.ServerSentEvents.Models;

/// <summary>
/// An entity whose type travels by its type-mapper name ("$type") in a <see cref="ChangedEntityEvent"/>.
/// </summary>
public interface IEntityWithTypeMapping
{
}
