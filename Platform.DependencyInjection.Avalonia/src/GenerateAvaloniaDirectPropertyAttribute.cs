/*
 * Holds per-field options for an Avalonia direct property (default binding mode, read-only and
 * data-validation flags) with no type argument, unlike the generic forms.
 */
using System;
using Avalonia.Data;

namespace Platform.DependencyInjection
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class GenerateAvaloniaDirectPropertyAttribute : Attribute
    {
        /// <summary>
        /// With no arguments this yields BindingMode.OneWay, IsReadOnly false and
        /// EnableDataValidation false; several instances may sit on one field.
        /// </summary>
        public GenerateAvaloniaDirectPropertyAttribute(BindingMode defaultBindingMode = BindingMode.OneWay, bool isReadOnly = false, bool enableDataValidation = false)
        {
            DefaultBindingMode = defaultBindingMode;
            IsReadOnly = isReadOnly;
            EnableDataValidation = enableDataValidation;
        }

        public BindingMode DefaultBindingMode { get; }

        public bool IsReadOnly { get; }

        public bool EnableDataValidation { get; }
    }
}
