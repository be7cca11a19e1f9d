/*
 * Requires implementing entities to expose a nullable byte array Timestamp.
 */
namespace Platform.EntityFramework;

public interface IEntityWithTimeStamp
{
    byte[]? Timestamp { get; set; }
}
