namespace Platform.EntityFramework
{
    /// <summary>
    /// A row that takes part in synchronisation: soft-deleted, stamped with the time and origin of its last change.
    /// </summary>
    public interface ISyncState
    {
        Guid Id { get; set; }
        bool IsDeleted { get; set; }
        DateTimeOffset LastChangeDate { get; set; }
        string? LastChangeOrigin { get; set; }
    }
}
