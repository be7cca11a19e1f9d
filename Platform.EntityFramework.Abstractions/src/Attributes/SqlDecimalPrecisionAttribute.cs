/*
 * Property-only attribute holding a decimal precision and scale, given as two integers or a
 * two-element array.
 */
using System;

namespace Platform.EntityFramework.Attributes
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public class SqlDecimalPrecisionAttribute: Attribute
    {
        public int Precision { get; set; }
        public int Scale { get; set; }

        public SqlDecimalPrecisionAttribute(int precision, int scale)
        {
            Precision = precision;
            Scale = scale;
        }

        /// <summary>
        /// Element 0 is the precision and element 1 the scale; any further elements are ignored.
        /// </summary>
        public SqlDecimalPrecisionAttribute(int[] values)
        {
            Precision = values[0];
            Scale = values[1];
        }
    }
}
