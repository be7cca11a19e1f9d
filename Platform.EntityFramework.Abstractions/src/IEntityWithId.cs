/*
 * Requires implementing entities to expose a settable Guid Id.
 */
namespace Platform.EntityFramework;

public interface IEntityWithId
{
    Guid Id { get; set; }
}
