namespace Platform.EntityFramework
{
    /// <summary>
    /// How far the changes of one origin in one table have been received from one source.
    /// </summary>
    public interface ISyncHistory
    {
        Guid Id { get; set; }
        string LastSyncOrigin { get; set; }
        string TableName { get; set; }
        string LastChangeOrigin { get; set; }
        DateTimeOffset LastChangeDate { get; set; }
    }
}
