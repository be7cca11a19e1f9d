/*
 * Records options for an Avalonia attached property on a field: a default binding mode, whether
 * the value inherits and whether data validation is on, all fixed once constructed.
 */
using System;
using Avalonia.Data;

namespace Platform.DependencyInjection
{
    /// <summary>
    /// Several of these may sit on one field, and TTargetType exists only as the type argument, not
    /// as any stored value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class GenerateAvaloniaAttachedPropertyAttribute<TTargetType> : Attribute
    {
        public GenerateAvaloniaAttachedPropertyAttribute(BindingMode defaultBindingMode = BindingMode.OneWay, bool inherits = false, bool enableDataValidation = false)
        {
            DefaultBindingMode = defaultBindingMode;
            Inherits = inherits;
            EnableDataValidation = enableDataValidation;
        }

        public BindingMode DefaultBindingMode { get; }

        public bool Inherits { get; }

        public bool EnableDataValidation { get; }
    }
}
