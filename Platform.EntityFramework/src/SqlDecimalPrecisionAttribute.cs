using System;
using System.Diagnostics.CodeAnalysis;

namespace Platform.EntityFramework;

/// <summary>
/// Represents the has precision attribute
/// </summary>
/// <remarks>
/// Initializes a new instance
/// </remarks>
/// <param name="precision">The precision.</param>
/// <param name="scale">The scale.</param>
/// <seealso cref="SqlDecimalPrecisionAttribute" />
[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
[SuppressMessage("Style", "IDE1006")]
public class SqlDecimalPrecisionAttribute(int precision, int scale) : Attribute
{
    /// <summary>
    /// Gets or sets the precision.
    /// </summary>
    public int Precision { get; set; } = precision;
    /// <summary>
    /// Gets or sets the scale.
    /// </summary>
    public int Scale { get; set; } = scale;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public SqlDecimalPrecisionAttribute(int[] values) : this(values[0], values[1]) { }
}
