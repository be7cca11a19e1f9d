namespace Platform.EntityFramework
{
    /// <summary>
    /// Объект с локальным источником.
    /// Локальный источник означает локальный для хранилища.
    /// Например, для файла кэша, локальным является его каталог, а источник - 
    /// это сервер, урл кэшированного ресурса и дата его кэширования.
    /// </summary>
    public interface IObjectWithLocalOrigin
    {
        /// <summary>
        /// Free text naming where the record sits within the storage, such as a cache folder; the
        /// interface imposes no format and allows any string.
        /// </summary>
        string LocalOrigin { get; set; }
    }
}
