/*
 * Requires implementing entities to expose a settable unsigned 64-bit RowVersion.
 */
namespace Platform.EntityFramework;

public interface IEntityWithRowVersion
{
    ulong RowVersion { get; set; }
}
