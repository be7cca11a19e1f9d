namespace Platform.EntityFramework
{
    /// <summary>
    /// Объект с удалённым источником.
    /// Удалённый источник означает удалённый для хранилища.
    /// Например, для файла кэша, удалённым источником является его источник, 
    /// то есть сервер, урл кэшированного ресурса и дата его кэширования.
    /// </summary>
    public interface IObjectWithRemoteOrigin
    {
        /// <summary>
        /// Free text for the source outside the storage, such as the server and address of a cached
        /// resource; no format is imposed.
        /// </summary>
        string RemoteOrigin { get; set; }
    }
}
