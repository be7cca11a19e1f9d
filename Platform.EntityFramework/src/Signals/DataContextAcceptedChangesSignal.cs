/*
 * Carries the data for the accepted-changes stage of a save: the context, start time and offset,
 * the shared property dictionary, and the list of changed entries. The non-generic form exposes
 * the context as DbContext, while the generic form keeps it typed as TContext, and both store the
 * list reference as passed.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Models;


namespace Platform.EntityFramework.Signals
{
    public class DataContextAcceptedChangesSignal : DataContextSignal
    {
        public DataContextAcceptedChangesSignal(DbContext dataContext, DateTimeOffset dateTimeOffset, TimeSpan startOffset, Dictionary<object, object> properties, IList<ChangedEntityEntry> saveChangesChangedEntityEntries) : base(dataContext, dateTimeOffset, startOffset, properties) => SaveChangesChangedEntityEntries = saveChangesChangedEntityEntries;

        /// <summary>
        /// Being init, an object initializer can still replace the list set by the constructor.
        /// </summary>
        public IList<ChangedEntityEntry> SaveChangesChangedEntityEntries { get; init; }
    }

    public class DataContextAcceptedChangesSignal<TContext> : DataContextSignal<TContext> where TContext : DbContext
    {
        public DataContextAcceptedChangesSignal(TContext dataContext, DateTimeOffset dateTimeOffset, TimeSpan startOffset, Dictionary<object, object> properties, IList<ChangedEntityEntry> saveChangesChangedEntityEntries) : base(dataContext, dateTimeOffset, startOffset, properties) => SaveChangesChangedEntityEntries = saveChangesChangedEntityEntries;

        public IList<ChangedEntityEntry> SaveChangesChangedEntityEntries { get; init; }
    }
}
