/*
 * Ties a table name to a last sync origin plus the origin and non-nullable date of the last
 * change.
 */
using System;
using System.ComponentModel.DataAnnotations;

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
