/*
 * Identifies a row by Guid and table name, with the non-nullable date and origin of its last
 * change.
 */
using System;
using System.ComponentModel.DataAnnotations;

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
