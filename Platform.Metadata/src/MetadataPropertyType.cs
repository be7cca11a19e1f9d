/*
 * Category of a property's value, exposed as IMetadataProperty.Type; Other is 0.
 */
namespace Platform.Metadata
{
    public enum MetadataPropertyType
    {
        Other,
        Text,
        Number,
        Choice,
        DateTime
    }
}
