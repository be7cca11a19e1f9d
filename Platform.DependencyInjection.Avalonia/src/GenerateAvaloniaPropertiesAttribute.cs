using System;
using Avalonia.Data;

namespace Platform.DependencyInjection
{
    /// <summary>
    /// Marks a partial control class whose [GenerateAvalonia…Property] fields become Avalonia
    /// properties; the class-level forms below need no field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class GenerateAvaloniaPropertiesAttribute : Attribute
    {
    }

    /// <summary>
    /// A styled property of the class: AvaloniaProperty.Register plus a CLR property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class GenerateAvaloniaStyledPropertyAttribute<TValue> : Attribute
    {
        public GenerateAvaloniaStyledPropertyAttribute(string name, BindingMode defaultBindingMode = BindingMode.OneWay, bool inherits = false, bool enableDataValidation = false)
        {
        }

        public GenerateAvaloniaStyledPropertyAttribute(string name, TValue defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay, bool inherits = false, bool enableDataValidation = false)
        {
        }
    }

    /// <summary>
    /// An attached property of the class, set on TTargetType: AvaloniaProperty.RegisterAttached.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class GenerateAvaloniaAttachedPropertyAttribute<TTargetType, TValue> : Attribute
    {
        public GenerateAvaloniaAttachedPropertyAttribute(string name, BindingMode defaultBindingMode = BindingMode.OneWay, bool inherits = false, bool enableDataValidation = false)
        {
        }

        public GenerateAvaloniaAttachedPropertyAttribute(string name, TValue defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay, bool inherits = false, bool enableDataValidation = false)
        {
        }
    }

    /// <summary>
    /// A direct property of the class with its backing field: AvaloniaProperty.RegisterDirect.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class GenerateAvaloniaDirectPropertyAttribute<TValue> : Attribute
    {
        public GenerateAvaloniaDirectPropertyAttribute(string name, BindingMode defaultBindingMode = BindingMode.OneWay, bool isReadOnly = false, bool enableDataValidation = false)
        {
        }

        public GenerateAvaloniaDirectPropertyAttribute(string name, TValue defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay, bool isReadOnly = false, bool enableDataValidation = false)
        {
        }

        public GenerateAvaloniaDirectPropertyAttribute(string name, TValue defaultValue, TValue unsetValue, BindingMode defaultBindingMode = BindingMode.OneWay, bool isReadOnly = false, bool enableDataValidation = false)
        {
        }
    }

    /// <summary>
    /// TOwnerType's styled property {name}Property, added to this class with AddOwner.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class GenerateAvaloniaStyledOwnerPropertyAttribute<TOwnerType, TValue> : Attribute
    {
        public GenerateAvaloniaStyledOwnerPropertyAttribute(string name, BindingMode defaultBindingMode = BindingMode.OneWay, bool enableDataValidation = false)
        {
        }

        public GenerateAvaloniaStyledOwnerPropertyAttribute(string name, TValue defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay, bool enableDataValidation = false)
        {
        }
    }

    /// <summary>
    /// TOwnerType's direct property {name}Property, added to this class with AddOwner.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class GenerateAvaloniaDirectOwnerPropertyAttribute<TOwnerType, TValue> : Attribute
    {
        public GenerateAvaloniaDirectOwnerPropertyAttribute(string name, BindingMode defaultBindingMode = BindingMode.OneWay, bool isReadOnly = false, bool enableDataValidation = false)
        {
        }

        public GenerateAvaloniaDirectOwnerPropertyAttribute(string name, TValue defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay, bool isReadOnly = false, bool enableDataValidation = false)
        {
        }

        public GenerateAvaloniaDirectOwnerPropertyAttribute(string name, TValue defaultValue, TValue unsetValue, BindingMode defaultBindingMode = BindingMode.OneWay, bool isReadOnly = false, bool enableDataValidation = false)
        {
        }
    }
}
