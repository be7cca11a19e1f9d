using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;


namespace Platform.EntityFramework.Signals
{
    /// <summary>
    /// The Signal for when the saving of changes in the database fail.
    /// </summary>
    public class DataContextSaveChangesFailedSignal : DataContextSignal
    {
        /// <summary>
        /// Construct the signal for when the saving of changes in the database fail.
        /// </summary>
        /// <param name="dataContext">The <see cref="DataContextSignal"/>.</param>
        /// <param name="startDateTime">The DateTimeOffset when the DataContext started saving.</param>
        /// <param name="startOffset">The TimeSpan when the DataContext started saving for calculating the Duration.</param>
        /// <param name="properties">The Properties shared with other Signal processes for this instance of the processing.</param>
        /// <param name="exception">The exception that was generated.</param>
        public DataContextSaveChangesFailedSignal(DbContext dataContext, DateTimeOffset startDateTime, TimeSpan startOffset, Dictionary<object, object> properties, Exception exception) : base(dataContext, startDateTime, startOffset, properties) => Exception = exception;
        
        /// <summary>
        /// The Exception that was generated.
        /// </summary>
        public Exception Exception { get; init; }
    }
    
    /// <summary>
    /// The Signal for when the saving of changes in the database fail.
    /// </summary>
    public class DataContextSaveChangesFailedSignal<TContext> : DataContextSignal<TContext> where TContext : DbContext
    {
        /// <summary>
        /// Construct the signal for when the saving of changes in the database fail.
        /// </summary>
        /// <param name="dataContext">The <see cref="DataContextSignal"/>.</param>
        /// <param name="startDateTime">The DateTimeOffset when the DataContext started saving.</param>
        /// <param name="startOffset">The TimeSpan when the DataContext started saving for calculating the Duration.</param>
        /// <param name="properties">The Properties shared with other Signal processes for this instance of the processing.</param>
        /// <param name="exception">The exception that was generated.</param>
        public DataContextSaveChangesFailedSignal(TContext dataContext, DateTimeOffset startDateTime, TimeSpan startOffset, Dictionary<object, object> properties, Exception exception) : base(dataContext, startDateTime, startOffset, properties) => Exception = exception;
        
        /// <summary>
        /// The Exception that was generated.
        /// </summary>
        public Exception Exception { get; init; }
    }
}
