/*
 * Declares a settable DateTimeOffset DateCreated for entities that carry it.
 */
namespace Platform.EntityFramework;

public interface IEntityWithDateCreated
{
    DateTimeOffset DateCreated { get; set; }
}
