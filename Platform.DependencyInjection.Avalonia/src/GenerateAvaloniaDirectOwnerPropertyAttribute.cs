/*
 * Records options for an Avalonia direct property on a field, keyed by the type argument
 * TTargetType: default binding mode, read-only flag and data-validation flag.
 */
using System;
using Avalonia.Data;

namespace Platform.DependencyInjection
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class GenerateAvaloniaDirectOwnerPropertyAttribute<TTargetType> : Attribute
    {
        /// <summary>
        /// Omitted arguments give OneWay binding, a writable property and no validation; values are
        /// read-only after construction.
        /// </summary>
        public GenerateAvaloniaDirectOwnerPropertyAttribute(BindingMode defaultBindingMode = BindingMode.OneWay, bool isReadOnly = false, bool enableDataValidation = false)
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
