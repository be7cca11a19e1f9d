/*
 * Records options for an Avalonia styled property on a field: default binding mode, inheritance
 * and data validation, all read-only after construction.
 */
using System;
using Avalonia.Data;

namespace Platform.DependencyInjection
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class GenerateAvaloniaStyledPropertyAttribute : Attribute
    {
        /// <summary>
        /// Defaults are OneWay, not inherited and no validation; AllowMultiple means one field may
        /// carry several sets of these options.
        /// </summary>
        public GenerateAvaloniaStyledPropertyAttribute(BindingMode defaultBindingMode = BindingMode.OneWay, bool inherits = false, bool enableDataValidation = false)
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
