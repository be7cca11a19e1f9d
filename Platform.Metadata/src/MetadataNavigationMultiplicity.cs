/*
 * Bit values: Required is 1, Unique is 2 and their union is 3. One, Many and OneOrMany alias
 * these, and Primary is 7, which sets both bits plus 4.
 */
namespace Platform.Metadata
{
    public enum MetadataNavigationMultiplicity
    {
        None,
        Required,
        Unique,
        UniqueRequired = Required | Unique,
        One = Required,
        Many = Unique,
        OneOrMany = UniqueRequired,
        Primary = 7
    }
}
