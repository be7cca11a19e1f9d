/*
 * Turns a Type into short C#-like text. Nullable types get a question mark, generic types list
 * their arguments recursively, and a few core types use their C# keywords. Any other type uses its
 * full name, or its plain name when the full name is blank.
 */
using System;
using System.Linq;

namespace Platform.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Renders a type as C# text for log lines, e.g. Dictionary&lt;string,int&gt; or Int32?.
        /// </summary>
        public static string GetTypeName(this Type type)
        {
            var nullableType = Nullable.GetUnderlyingType(type);
            if (nullableType != null)
            {
                // Only the underlying type's simple name is used, so int? renders as Int32? and a
                // nullable generic struct keeps its backtick name.
                return nullableType.Name + "?";
            }

            if (type.IsGenericType && type.Name.Contains('`'))
            {
                return type.Name.Substring(0, type.Name.IndexOf('`')) + "<" + string.Join(",", type.GetGenericArguments().Select(GetTypeName)) + ">";
            }

            switch (type.Name)
            {
                case "String":
                    return "string";
                case "Int32":
                    return "int";
                case "Decimal":
                    return "decimal";
                case "Object":
                    return "object";
                case "Void":
                    return "void";
                default:
                    return string.IsNullOrWhiteSpace(type.FullName) ? type.Name : type.FullName;
            }
        }
    }
}
