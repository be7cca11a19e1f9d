using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;


namespace Platform.EntityFramework.Signals
{
    /// <summary>
    /// The Signal for when the saving of changes in the database are starting.
    /// </summary>
    public class DataContextSavingChangesSignal : DataContextSignal
    {
        /// <summary>
        /// Nested tells a handler that this save runs inside another SaveChanges call, so work done
        /// once per outer save can be skipped.
        /// </summary>
        public DataContextSavingChangesSignal(DbContext dataContext, DateTimeOffset dateTimeOffset, TimeSpan startOffset, Dictionary<object, object> properties, bool nested) : base(dataContext, dateTimeOffset, startOffset, properties) => Nested = nested;

        /// <summary>
        /// Gets or sets whether state has been modified from within the interceptor.
        /// </summary>
        public bool WasModified { get; private set; }
        public bool Nested { get; init; }

        /// <summary>
        /// Sets the state as modified.
        /// </summary>
        public void SetStateModified() => WasModified = true;
    }

    /// <summary>
    /// Typed variant of the saving signal; WasModified can only be raised, never reset, through
    /// SetStateModified.
    /// </summary>
    public class DataContextSavingChangesSignal<TContext> : DataContextSignal<TContext> where TContext : DbContext
    {
        public DataContextSavingChangesSignal(TContext dataContext, DateTimeOffset dateTimeOffset, TimeSpan startOffset, Dictionary<object, object> properties, bool nested) : base(dataContext, dateTimeOffset, startOffset, properties) => Nested = nested;

        public bool Nested { get; init; }

        /// <summary>
        /// Once any handler sets this, it stays true for the rest of the signal's life.
        /// </summary>
        public bool WasModified { get; private set; }

        public void SetStateModified() => WasModified = true;
    }
}
