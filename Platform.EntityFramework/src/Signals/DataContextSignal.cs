using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;


namespace Platform.EntityFramework.Signals
{
    /// <summary>
    /// Represents the basic fields for any DataContext Signals.
    /// </summary>
    public abstract class DataContextSignal
    {
        /// <summary>
        /// Constructs the basic fields for any DataContext Signals.
        /// </summary>
        /// <param name="dataContext">The DataContext</param>
        /// <param name="startDateTime">The DateTimeOffset of when the DataContext process started.</param>
        /// <param name="startOffset">The TimeSpan of how long the DataContext process runs to track duration.</param>
        /// <param name="properties">The Properties shared with other Signal processes for this instance of the processing.</param>
        public DataContextSignal(DbContext dataContext, DateTimeOffset startDateTime, TimeSpan startOffset, Dictionary<object, object> properties)
        {
            // The context, timestamps and property bag are stored as given with no null checks, so
            // a null properties dictionary makes every property accessor throw.
            DataContext      = dataContext;
            StartDateTime    = startDateTime;
            StartOffset      = startOffset;
            // The dictionary is shared by reference, so values set by one handler are visible to
            // every other signal built with the same bag during this save.
            Properties       = properties;
        }

        /// <summary>
        /// The DateTimeOffset of when the DataContext process started.
        /// </summary>
        public DateTimeOffset StartDateTime { get; init; }

        /// <summary>
        /// The TimeSpan of how long the DataContext process runs to track duration.
        /// </summary>
        public TimeSpan StartOffset { get; init; }

        /// <summary>
        /// The DataContext instance.
        /// </summary>
        public DbContext DataContext { get; init; }

        /// <summary>
        /// The Properties shared with other Signal processes for this instance of the processing.
        /// </summary>
        public Dictionary<object, object> Properties { get; init; }

        /// <summary>
        /// Gets the property value from the dictionary by key, otherwise null.
        /// </summary>
        /// <param name="key">The key to retrieve from the dictionary.</param>
        /// <returns>The matched object or null.</returns>
        public object GetProperty(object key) => Properties.TryGetValue(key, out var value) ? value : default;

        /// <summary>
        /// Gets the property value from the dictionary by key, cast to a type, otherwise null.
        /// </summary>
        /// <param name="key">The key to retrieve from the dictionary.</param>
        /// <typeparam name="TValue">The generic type to retrieve and case the object to.</typeparam>
        /// <returns>The matched object or null.</returns>
        public TValue GetProperty<TValue>(object key) => Properties.TryGetValue(key, out var value) ? (TValue)value : default;

        /// <summary>
        /// Sets the property value in the dictionary for the key.
        /// </summary>
        /// <param name="key">The key to retrieve from the dictionary.</param>
        /// <param name="value">The object value to set into the dictionary with the key.</param>
        public void SetProperty(object key, object value) => Properties[key] = value;
    }
    
    /// <summary>
    /// Represents the basic fields for any DataContext Signals.
    /// </summary>
    public abstract class DataContextSignal<TContext> where TContext : DbContext
    {
        /// <summary>
        /// Constructs the basic fields for any DataContext Signals.
        /// </summary>
        /// <param name="dataContext">The DataContext</param>
        /// <param name="startDateTime">The DateTimeOffset of when the DataContext process started.</param>
        /// <param name="startOffset">The TimeSpan of how long the DataContext process runs to track duration.</param>
        /// <param name="properties">The Properties shared with other Signal processes for this instance of the processing.</param>
        public DataContextSignal(TContext dataContext, DateTimeOffset startDateTime, TimeSpan startOffset, Dictionary<object, object> properties)
        {
            // Same storage rules as the non-generic signal: no null checks, and the property bag
            // is shared by reference rather than copied.
            DataContext      = dataContext;
            StartDateTime    = startDateTime;
            StartOffset      = startOffset;
            // Handlers exchange state only through this shared dictionary, so key collisions
            // between handlers overwrite each other.
            Properties       = properties;
        }

        /// <summary>
        /// The DateTimeOffset of when the DataContext process started.
        /// </summary>
        public DateTimeOffset StartDateTime { get; init; }

        /// <summary>
        /// The TimeSpan of how long the DataContext process runs to track duration.
        /// </summary>
        public TimeSpan StartOffset { get; init; }

        /// <summary>
        /// The DataContext instance.
        /// </summary>
        public TContext DataContext { get; init; }

        /// <summary>
        /// The Properties shared with other Signal processes for this instance of the processing.
        /// </summary>
        public Dictionary<object, object> Properties { get; init; }

        /// <summary>
        /// Gets the property value from the dictionary by key, otherwise null.
        /// </summary>
        /// <param name="key">The key to retrieve from the dictionary.</param>
        /// <returns>The matched object or null.</returns>
        public object GetProperty(object key) => Properties.TryGetValue(key, out var value) ? value : default;

        /// <summary>
        /// Gets the property value from the dictionary by key, cast to a type, otherwise null.
        /// </summary>
        /// <param name="key">The key to retrieve from the dictionary.</param>
        /// <typeparam name="TValue">The generic type to retrieve and case the object to.</typeparam>
        /// <returns>The matched object or null.</returns>
        public TValue GetProperty<TValue>(object key) => Properties.TryGetValue(key, out var value) ? (TValue)value : default;

        /// <summary>
        /// Sets the property value in the dictionary for the key.
        /// </summary>
        /// <param name="key">The key to retrieve from the dictionary.</param>
        /// <param name="value">The object value to set into the dictionary with the key.</param>
        public void SetProperty(object key, object value) => Properties[key] = value;
    }
}
