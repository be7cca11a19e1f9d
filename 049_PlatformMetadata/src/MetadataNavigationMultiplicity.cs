namespace Platform.Metadata
{
    public enum MetadataNavigationMultiplicity
    {
        None,
        Required,
        Unique,
        /// <summary>
        /// Value 7 sits apart from the sequential members; keep it when adding new ones.
        /// </summary>
        Primary = 7
    }
}
