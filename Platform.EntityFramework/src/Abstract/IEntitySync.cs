/*
 * Contract for rows that record when, and from which origin, they last changed.
 */
using System;

namespace Platform.EntityFramework.Abstract
{
    public interface IEntitySync
    {
        Guid Id { get; set; }

        DateTimeOffset LastChangeDate { get; set; }

        string LastChangeOrigin { get; set; }
    }
}
