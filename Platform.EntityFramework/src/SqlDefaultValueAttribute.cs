using System;

namespace Platform.EntityFramework;

/// <summary>
/// Represents the sql default value attribute.
/// </summary>
/// <remarks>
/// Initializes a new instance
/// </remarks>
/// <param name="value">The value.</param>
/// <seealso cref="SqlDefaultValueAttribute" />
[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public class SqlDefaultValueAttribute(string value) : Attribute
{
    /// <summary>
    /// Gets the default value.
    /// </summary>
    public string DefaultValue { get; set; } = value;
}
