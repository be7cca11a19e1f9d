/*
 * Produces C# source text, as a FormattableString for CodegenCS, that rebuilds a given object.
 * RenderLiteral is tried first; a null result means the value needs composite rendering. Arrays
 * become collection expressions, and other classes become object initializers or constructor calls
 * with named arguments, recursing into every property or argument value. UsePropertyCallback can
 * drop properties and optional constructor arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CodegenCS;
using Platform.Linq;
using Platform.Converters;

namespace Platform.Codegen;

public class ObjectInitializationRenderer
{
    #region Properties

    /// <summary>
    /// Receives the object being rendered and a member name; returning false leaves that member
    /// out.
    /// </summary>
    public Func<object, string, bool>? UsePropertyCallback { get; set; }
    
    /// <summary>
    /// Items are joined by a comma and line break, and the last item also gets the comma and a line
    /// break, so lists end with a trailing comma.
    /// </summary>
    private RenderEnumerableOptions ListOptions = new RenderEnumerableOptions()
    {
        AfterLastItemBehavior = ItemsSeparatorBehavior.WriteCustomSeparator | ItemsSeparatorBehavior.WriteLineBreak,
        BetweenItemsBehavior = ItemsSeparatorBehavior.EnsureFullLine | ItemsSeparatorBehavior.WriteCustomSeparator,
        CustomSeparator = ",\r\n"
    };

    #endregion
    
    #region Methods    
    
    public FormattableString RenderObjectDefinitionInitializationCode(object source, string name, params string[] modifiers)
    {
        Type type = source.GetType();
        // Example: modifiers "public static", a List<string> value and name "Items" give "public
        // static List<String> Items = ".
        string prefix = String.Join(" ", String.Join(" ", modifiers), RenderType(type), name, "= ");
        return RenderObjectInitializationCode(source, prefix);
    }
    
    public string RenderType(Type type)
    {
        // Uses the short name without namespace; Dictionary<string,int> renders as
        // "Dictionary<String, Int32>".
        if (type.IsGenericType )
            return type.Name.Split('`')[0] +"<" + String.Join(", ", type.GenericTypeArguments.Select((t) => RenderType(t))) + ">";
        else if( type.IsArray && type.HasElementType)
            return RenderType(type.GetElementType()!) + "["+ new string(',', type.GetArrayRank()-1) +"]";
        return type.Name;
    }
            
    public string? RenderLiteral(object value)
    {
        if (value == null)
            return "null";

        Type type = value.GetType();

        type = type.UnwrapNullableType();
        if (type == typeof(Guid))
            return $"new Guid(\"{value}\")";
        if (type == typeof(string))
            return "\"" + value.ToString()?.Replace("\\", "\\\\").Replace("\"","\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
                
        if (type == typeof(decimal))
            return String.Format(CultureInfo.InvariantCulture, "{0}m", value);

        if (type == typeof(TimeSpan))
            return String.Format(CultureInfo.InvariantCulture,"new TimeSpan( {0} )",  ((TimeSpan)value).Ticks);
        
        // A flags value prints as "Read, Write", which becomes "Access.Read | Access.Write" for an
        // enum named Access.
        if (type.IsEnum)
            return String.Join(" | ", value.ToString()!.Split(", ").Select(v => $"{type.Name}.{v}"));

        if (type == typeof(bool))
            return ((bool)value).ToString().ToLower();

        if( type == typeof(byte[]))
            return $"Base64Converter.Decode(\"{Base64Converter.Encode((byte[])value)}\")";
        
        // Null here signals RenderObjectInitializationCode to build the array or class from its
        // parts; string and byte[] were handled above.
        if (type.IsArray)
            return null;
        
        if (type.IsClass)
            return null;

        if (type == typeof(char))
            return $"'\\u{(int)(char)value:X4}'";

        if (type == typeof(float))
            return String.Format(CultureInfo.InvariantCulture, "{0}f", value);

        if (type == typeof(DateTime))
            return String.Format(CultureInfo.InvariantCulture, "new DateTime({0}, DateTimeKind.{1})", ((DateTime)value).Ticks, ((DateTime)value).Kind);

        return String.Format(CultureInfo.InvariantCulture, "{0}", value);
    }

    public FormattableString RenderObjectInitializationCode(object value, string prefix = "")
    {
        if (value == null) 
            return $"{prefix}null";

        Type type = value.GetType();

        type = type.UnwrapNullableType();
        string? literal = RenderLiteral(value);
        string typeName = RenderType(type);

        if( literal == null && type.IsArray)
        {
            // Each element is rendered recursively with no prefix.
            List<object> list = ((IEnumerable)value).Cast<object>().ToList();
            if( list.Count == 0)
            {
                return $"{prefix}[]";
            }

            return $"{prefix}[\r\n    {list.Select((v, i) => RenderObjectInitializationCode(v, String.Empty)).Render(ListOptions)}\r\n]";
        }
        
        // An object initializer is preferred whenever the class qualifies; a constructor call is
        // tried only otherwise.
        if (literal == null && IsMemberInitializerClass(type, out PropertyInfo[]? properties))
        {
            // Check optional callback if we need the property?
            if (UsePropertyCallback != null)
                properties = properties!.Where((p) => UsePropertyCallback(value, p.Name)).ToArray();
            if (properties!.Length == 0)
                return $"{prefix}new {typeName}()";

            return $"{prefix}new {typeName}\r\n{{\r\n    {properties.Select((p, i) => RenderPropertyInitializationCode(value, p)).Render(this.ListOptions)}\r\n}}"; 
        }
        else if (literal == null && IsConstructorInitializerClass(type, out ParameterInfo[]? parameters))
        {
            // Check optional callback if we need the property?
            if (UsePropertyCallback != null)
                parameters = parameters!.Where((p) => !p.IsOptional || UsePropertyCallback(value, p.Name!)).ToArray();
            if (parameters!.Length == 0)
                return $"{prefix}new {typeName}()";

            return $"{prefix}new {typeName}(\r\n    {parameters.Select((p, i) => RenderParameterInitializationCode(value, p)).Render(ListOptions)}\r\n)"; 
        }
        
        if (literal == null) 
            return $"/* {prefix}NotSupportedDataType */";

        return $"{prefix}{literal}";
    }

    public bool IsConstructorInitializerClass(Type type, out ParameterInfo[]? parameters)
    {
        parameters = null;

        if (!type.IsClass)
            return false;

        // Takes the constructor with the most parameters; on a tie, the one listed first wins.
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Count()).FirstOrDefault();
        if (constructor == null || constructor.GetParameters().Count() is 0)
            return false;

        parameters = constructor.GetParameters().ToArray();

        return true;
    }
    
    public bool IsMemberInitializerClass(Type type, out PropertyInfo[]? properties)
    {
        // Filled before the class check, so the out value holds properties even when the method
        // returns false.
        properties = type.GetProperties().Where(p => p.CanWrite && p.GetSetMethod() != null).Where(p => !p.IsInitOnly()).Where(p => p.GetIndexParameters().Length == 0).ToArray();
        
        if (!type.IsClass)
            return false;

        // Qualifies when there is no public constructor or one of them takes no parameters.
        return type.GetConstructors().Count() == 0 || type.GetConstructors().Any(c => c.GetParameters().Count() == 0);
    }

    
    
    public FormattableString RenderParameterInitializationCode(object source, ParameterInfo parameter)
    {
        string name = parameter.Name!;
        // Needs a public property named like the parameter, matched exactly first and then
        // ignoring case, or this line throws.
        var value = (source.GetType().GetProperty(name) ?? source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))!.GetValue(source);
        
        // Renders a named argument such as "count: 5".
        return $"{RenderObjectInitializationCode(value!, name + ": ")}";
    }

    public FormattableString RenderPropertyInitializationCode(object source, PropertyInfo property)
    {
        string name = property.Name;
        Type type = property.PropertyType;
        var value = property.GetValue(source);

        // Renders an initializer entry such as "Name = \"x\"".
        return $"{RenderObjectInitializationCode(value!, name + " = ")}";
    }
    


    #endregion
}
