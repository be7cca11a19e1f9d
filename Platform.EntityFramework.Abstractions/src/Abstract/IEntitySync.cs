/*
 * Guid-keyed rows that record their last change date, possibly null, and its origin.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Platform.EntityFramework.Abstract
{
    public interface IEntitySync
    {
        Guid Id { get; set; }

        DateTimeOffset? LastChangeDate { get; set; }

        string LastChangeOrigin { get; set; }
    }
}
