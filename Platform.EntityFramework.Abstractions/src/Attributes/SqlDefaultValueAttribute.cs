/*
 * Property-only attribute holding a default value as raw text, at most one per property and not
 * inherited.
 */
using System;

namespace Platform.EntityFramework.Attributes
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public class SqlDefaultValueAttribute: Attribute
    {
        public string DefaultValue { get; set; }

        public SqlDefaultValueAttribute(string value)
        {
            DefaultValue = value;
        }
    }
}
