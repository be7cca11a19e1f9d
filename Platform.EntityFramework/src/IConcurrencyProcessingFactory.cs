/*
 * Creates the concurrency conflict handler for a nullable ConcurrencyMode.
 */
namespace Platform.EntityFramework;

public interface IConcurrencyProcessingFactory {
    IConcurrencyProcessing Create(ConcurrencyMode? concurrencyMode);
}
