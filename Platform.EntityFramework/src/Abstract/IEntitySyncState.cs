/*
 * Contract for per-table sync bookkeeping: which origin last synced a table, and the date and
 * origin of that table's last change.
 */
using System;

namespace Platform.EntityFramework.Abstract
{
    public interface IEntitySyncState
    {
        Guid Id { get; set; }

        string LastSyncOrigin { get; set; }

        string TableName { get; set; }

        string LastChangeOrigin { get; set; }

        DateTimeOffset LastChangeDate { get; set; }
    }
}
