/*
 * Contract for a record naming a row Id and its table, plus the date and origin of its last
 * change.
 */
using System;

namespace Platform.EntityFramework.Abstract
{
    public interface IEntityTombstone
    {
        Guid Id { get; set; }

        string TableName { get; set; }

        DateTimeOffset LastChangeDate { get; set; }

        string LastChangeOrigin { get; set; }
    }
}
