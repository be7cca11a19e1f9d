/*
 * Declares two marker attributes for a class, naming a data context type and, in the two-argument
 * form, also a design context type; neither holds any value.
 */
using System;

namespace Platform.DependencyInjection
{
    /// <summary>
    /// Only one of each form may be applied to a class, though nothing here stops both forms
    /// appearing together.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class GenerateAvaloniaDataContextAttribute<TDataContext> : Attribute
    {
        public GenerateAvaloniaDataContextAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class GenerateAvaloniaDataContextAttribute<TDataContext, TDesignContext> : Attribute
    {
        public GenerateAvaloniaDataContextAttribute()
        {
        }
    }
}
