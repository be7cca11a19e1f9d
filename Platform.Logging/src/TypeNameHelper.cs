using System;
using System.Linq;
using System.Text;

namespace Platform.Logging;

/// <summary>
/// Readable type names for logger categories, e.g. "Platform.Outer.Inner&lt;System.Int32&gt;"
/// instead of the CLR form "Platform.Outer+Inner`1[[System.Int32, ...]]".
/// </summary>
internal static class TypeNameHelper
{
    public static string GetTypeDisplayName(Type type, bool fullName = true, bool includeGenericParameterNames = false, bool includeGenericParameters = true, char nestedTypeDelimiter = '+')
    {
        var name = new StringBuilder();
        AppendTypeName(name, type, fullName, includeGenericParameterNames, includeGenericParameters, nestedTypeDelimiter);
        return name.ToString();
    }

    private static void AppendTypeName(StringBuilder name, Type type, bool fullName, bool includeGenericParameterNames, bool includeGenericParameters, char nestedTypeDelimiter)
    {
        if (type.IsArray)
        {
            AppendTypeName(name, type.GetElementType(), fullName, includeGenericParameterNames, includeGenericParameters, nestedTypeDelimiter);
            name.Append('[').Append(',', type.GetArrayRank() - 1).Append(']');
            return;
        }
        if (type.IsGenericParameter)
        {
            // An open parameter such as T shows only when asked for; "List<>" otherwise.
            if (includeGenericParameterNames)
                name.Append(type.Name);
            return;
        }
        if (fullName && !string.IsNullOrEmpty(type.Namespace))
            name.Append(type.Namespace).Append('.');

        // Declaring types first, outermost to innermost; a nested type shares their generic
        // arguments, so these are written once, after the innermost name.
        var chain = new System.Collections.Generic.List<Type>();
        for (var t = type; t != null; t = t.IsNested ? t.DeclaringType : null)
            chain.Insert(0, t);
        name.Append(string.Join(nestedTypeDelimiter, chain.Select(t => StripArity(t.Name))));

        if (includeGenericParameters && type.IsGenericType)
        {
            name.Append('<');
            var arguments = type.GetGenericArguments();
            for (var i = 0; i < arguments.Length; i++)
            {
                if (i > 0)
                    name.Append(',');
                AppendTypeName(name, arguments[i], fullName, includeGenericParameterNames, includeGenericParameters, nestedTypeDelimiter);
            }
            name.Append('>');
        }
    }

    private static string StripArity(string name)
    {
        var tick = name.IndexOf('`');
        return tick < 0 ? name : name.Substring(0, tick);
    }
}
