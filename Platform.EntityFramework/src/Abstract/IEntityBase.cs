/*
 * Contract for persisted rows: a Guid identifier plus a byte-array timestamp.
 */
using System;

namespace Platform.EntityFramework.Abstract
{
    public interface IEntityBase
    {
        Guid Id { get; set; }

        byte[] Timestamp { get; set; }
    }
}
