/*
 * Contract for Guid-keyed entities that carry a byte-array timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Platform.EntityFramework.Abstract
{
    public interface IEntityBase
    {
        Guid Id { get; set; }

        byte[] Timestamp { get; set; }
    }
}
