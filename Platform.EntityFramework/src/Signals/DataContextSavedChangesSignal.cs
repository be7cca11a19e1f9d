using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Models;


namespace Platform.EntityFramework.Signals
{
    /// <summary>
    /// The Signal for when the saving of changes in the database have completed.
    /// </summary>
    public class DataContextSavedChangesSignal : DataContextSignal
    {
        /// <summary>
        /// Construct the signal for when the saving of changes in the database have completed.
        /// </summary>
        /// <param name="dataContext">The <see cref="DataContextSignal"/>.</param>
        /// <param name="dateTimeOffset">The DateTimeOffset when the DataContext started saving.</param>
        /// <param name="startOffset">The TimeSpan when the DataContext started saving for calculating the Duration.</param>
        /// <param name="properties">The Properties shared with other Signal processes for this instance of the processing.</param>
        /// <param name="saveChangesChangedEntityEntries">The list of changed entity entries that were saved.</param>
        public DataContextSavedChangesSignal(DbContext dataContext, DateTimeOffset dateTimeOffset, TimeSpan startOffset, Dictionary<object, object> properties, IList<ChangedEntityEntry> saveChangesChangedEntityEntries) : base(dataContext, dateTimeOffset, startOffset, properties) => SaveChangesChangedEntityEntries = saveChangesChangedEntityEntries;
        
        /// <summary>
        /// The list of changed entity entries that were saved.
        /// </summary>
        public IList<ChangedEntityEntry> SaveChangesChangedEntityEntries { get; init; }
    }

    /// <summary>
    /// The Signal for when the saving of changes in the database have completed.
    /// </summary>
    public class DataContextSavedChangesSignal<TContext> : DataContextSignal<TContext> where TContext : DbContext
    {
        /// <summary>
        /// Construct the signal for when the saving of changes in the database have completed.
        /// </summary>
        /// <param name="dataContext">The <see cref="DataContextSignal"/>.</param>
        /// <param name="dateTimeOffset">The DateTimeOffset when the DataContext started saving.</param>
        /// <param name="startOffset">The TimeSpan when the DataContext started saving for calculating the Duration.</param>
        /// <param name="properties">The Properties shared with other Signal processes for this instance of the processing.</param>
        /// <param name="saveChangesChangedEntityEntries">The list of changed entity entries that were saved.</param>
        public DataContextSavedChangesSignal(TContext dataContext, DateTimeOffset dateTimeOffset, TimeSpan startOffset, Dictionary<object, object> properties, IList<ChangedEntityEntry> saveChangesChangedEntityEntries) : base(dataContext, dateTimeOffset, startOffset, properties) => SaveChangesChangedEntityEntries = saveChangesChangedEntityEntries;

        /// <summary>
        /// The list of changed entity entries that were saved.
        /// </summary>
        public IList<ChangedEntityEntry> SaveChangesChangedEntityEntries { get; init; }
    }
}
