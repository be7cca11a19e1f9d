/*
 * Abstract base giving entities a Guid primary key and a Timestamp column that EF Core treats as a
 * row-version concurrency token.
 */
using System.ComponentModel.DataAnnotations;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Models
{
    public abstract class EntityBase : IEntityBase
    {
        /// <summary>
        /// EF adds this original value to UPDATE and DELETE conditions, so saving a stale copy
        /// raises a concurrency exception.
        /// </summary>
        [Timestamp]
        public byte[] Timestamp { get; set; }

        #region IEntityBase Members

        [Key]
        public System.Guid Id { get; set; }

        #endregion
    }
}
