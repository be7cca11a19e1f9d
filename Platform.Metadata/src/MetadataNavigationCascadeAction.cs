/*
 * Values for a navigation's UpdateAction and DeleteAction; Restrict is 4, not 3.
 */
namespace Platform.Metadata
{
    public enum MetadataNavigationCascadeAction
    {
        None,
        SetNull,
        Cascade,
        Restrict = 4
    }
}
