/*
 * Declares a settable DateTimeOffset DateChanged for entities that carry it.
 */
namespace Platform.EntityFramework;

public interface IEntityWithDateChanged
{
    DateTimeOffset DateChanged { get; set; }
}
