/*
 * Turns an object graph into C# source text that recreates it. RenderObjectInitializationCode
 * first tries RenderLiteral; when that yields null it chooses, in order, collection syntax for
 * arrays, an object initializer over settable properties, or a call to the public constructor with
 * the most parameters, recursing into each element, property or argument. RenderType supplies type
 * names, and UsePropertyCallback can filter which members are emitted. Items are joined by the
 * CodegenCS Render extension with ",\r\n" separators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CodegenCS;
using Platform.Converters;

namespace Platform.CodeGen {
    public class ObjectInitializationRenderer {
        /// <summary>
        /// Separator settings shared by property and constructor-argument lists; array rendering
        /// builds an identical local set.
        /// </summary>
        private RenderEnumerableOptions ListOptions = new RenderEnumerableOptions {
            AfterLastItemBehavior = ItemsSeparatorBehavior.AddSeparatorIfPreviousSeparatorFailed, BetweenItemsBehavior = ItemsSeparatorBehavior.AddSeparatorIfPreviousItemsRendered,
            CustomSeparator       = ",\r\n"
        };
        /// <summary>
        /// Called with the value and a member name; returning false drops that property, while for
        /// constructor parameters it can only drop optional ones.
        /// </summary>
        public Func<object,string,bool> UsePropertyCallback { get; set; }
        public FormattableString RenderObjectDefinitionInitializationCode(object source, string name, params string[] modifiers) {
            var type            = source.GetType();
            // With modifiers "public", "static", name "X" and a List<int>, this gives "public
            // static List<Int32> X = "; with no modifiers the text begins with a space.
            var typeName        = string.Join(" ",string.Join(" ",modifiers),RenderType(type),name,"= ");
            return RenderObjectInitializationCode(source,typeName);

        }

        public string RenderType(Type type) {
            if (type.IsGenericType) {
                // Strips the CLR arity suffix from the name, so "List`1" renders as
                // "List<Int32>".
                return $"{type.Name.Split('`')[0]}<{string.Join(", ", type.GenericTypeArguments.Select(t => RenderType(t)))}>"; 
            }
            else if (type.IsArray && type.HasElementType) {

                // The comma count is rank minus one, so a one-dimensional array renders as
                // "Int32[]" and a two-dimensional one as "Int32[,]".
                return RenderType(type.GetElementType()) + "["+(new string(',',type.GetArrayRank()-1))+"]";
            }

            // Uses the bare CLR name, so int renders as "Int32" with no namespace.
            return type.Name;
            
        }

        public string RenderLiteral(object value) {
            // Returns literal source text, or null for arrays and other class types so the caller
            // builds initialization code instead. String and byte[] are tested before the general
            // array and class checks, which is why they still get literals.
            if (value == null) return "null";
            var type = value.GetType();
            type = type.UnwrapNullableType();

            if (type == typeof(Guid)) 
                return $"new Guid(\"{value}\")";
            if (type == typeof(string))
                return "\"" + value.ToString().Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r","\\r").Replace("\n","\\n").Replace("\t","\\t") + "\"";
            if (type == typeof(decimal))
                return string.Format(CultureInfo.InvariantCulture,"{0}m",value);
            if (type == typeof(TimeSpan))
                return String.Format(CultureInfo.InvariantCulture, "new TimeSpan( {0} )", ((TimeSpan)value).Ticks);
            if (type == typeof(DateTime))
                return String.Format(CultureInfo.InvariantCulture, "new DateTime( {0}, DateTimeKind.{1} )", ((DateTime)value).Ticks, ((DateTime)value).Kind);
            if (type == typeof(char))
                return "'" + value.ToString().Replace("\\","\\\\").Replace("'","\\'").Replace("\r","\\r").Replace("\n","\\n").Replace("\t","\\t") + "'";
            if (type == typeof(float))
                return string.Format(CultureInfo.InvariantCulture,"{0:R}f",value);
            if (type.IsEnum)
                return $"{type.Name}.{value}";
            if (type == typeof(bool))
                return value.ToString().ToLower();
            if (type == typeof(byte[])) {
                // Byte arrays are written as a base64 string that Base64Converter decodes when the
                // generated code runs.
                return "Base64Converter.Decode(\""+Base64Converter.Encode((byte[])value)+"\")";
            }
            if (type.IsArray)
                return null;
            if (type.IsClass) 
                return null;
           
            // Remaining value types are written with invariant culture and no suffix, so an int 42
            // renders as "42" and a double 1.5 as "1.5".
            return string.Format(CultureInfo.InvariantCulture,"{0}",value);
        }


        public FormattableString RenderObjectInitializationCode(object value, string prefix = "") {
            if (value == null) {
                return $"{prefix}null";
            }

            Type      valueType         = value.GetType().UnwrapNullableType();
            var       renderedLiteral   = RenderLiteral(value);
            string         typeName          = RenderType(valueType);
            // Arrays use collection-expression syntax, each element rendered without a prefix on
            // its own line; an empty array renders as "[]".
            if (renderedLiteral == null && valueType.IsArray) {
                var enumerable = ((IEnumerable) value).Cast<object>().ToList();
                RenderEnumerableOptions options = new RenderEnumerableOptions {
                    AfterLastItemBehavior = ItemsSeparatorBehavior.AddSeparatorIfPreviousSeparatorFailed,
                    BetweenItemsBehavior  = ItemsSeparatorBehavior.AddSeparatorIfPreviousItemsRendered,
                    CustomSeparator       = ",\r\n"
                };
                return enumerable.Count == 0
                    ? $"{prefix}[]"
                    : $"{prefix}[\r\n    {enumerable.Select((v,i)=> RenderObjectInitializationCode(v)).Render(options)}\r\n]";
            }

            else if (renderedLiteral == null && IsMemberInitializerClass(valueType,out var initializeProperties)) {
                // Reached for classes with a parameterless public constructor or none at all. For
                // a class with X = 1 and Y = "a" this yields a block "new P { X = 1, Y = "a" }"
                // spread over lines; with no properties left after filtering it yields "new P()".
                if (UsePropertyCallback != null) initializeProperties = initializeProperties.Where(p => UsePropertyCallback(value, p.Name)).ToArray();
                return initializeProperties.Length == 0
                    ? $"{prefix}new {typeName}()"
                    : $"{prefix}new {typeName}\r\n{{\r\n    {initializeProperties.Select((p,i) => RenderPropertyInitializationCode(value,p)).Render(this.ListOptions)}\r\n}}";
            }
            else if (renderedLiteral == null && IsConstructorInitializerClass(valueType,out var initializeParameters)) {
                // Required parameters are always kept; each argument is emitted as a named
                // argument such as "x: 1".
                if (UsePropertyCallback != null) initializeParameters = initializeParameters.Where(p => !p.IsOptional || UsePropertyCallback(value, p.Name)).ToArray();
                return initializeParameters.Length == 0
                    ? $"{prefix}new {typeName}()"
                    : $"{prefix}new {typeName}(\r\n    {initializeParameters.Select((p,i) => RenderParameterInitializationCode(value, p)).Render(this.ListOptions)}\r\n)";
            }
            else if (renderedLiteral == null)
                return $"/* {prefix}NotSupportedDataType */";
            return $"{prefix}{renderedLiteral}";
            
        }



        /// <summary>
        /// Only class types qualify; the constructor with the most parameters is chosen, and the
        /// result is false when there is no public constructor or that constructor takes none.
        /// </summary>
        public bool IsConstructorInitializerClass(Type type, out ParameterInfo[] parameters) {
            parameters = null;
            if (!type.IsClass) return false;
            var bestConstructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Count()).FirstOrDefault();
            if (bestConstructor == null) return false;
            if (bestConstructor.GetParameters().Count()==0) return false;
            parameters = bestConstructor.GetParameters().ToArray();
            return true;
        }

        public bool IsMemberInitializerClass(Type type, out PropertyInfo[] properties) {
            // The properties are gathered before the class check, so the out value is filled even
            // when the method returns false. Only public, writable, non-indexer, non-init-only
            // properties qualify.
            properties = type.GetProperties()
                .Where(p => p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                .Where(p => !p.IsInitOnly()).ToArray();

            if (!type.IsClass) return false;
                
            // A class with no public constructors also counts as member-initializable and falls
            // through to return true.
            if (type.GetConstructors().Count()!=0)
                return type.GetConstructors().Any(c => c.GetParameters().Count() == 0);

            return true;
        }

        public  FormattableString RenderParameterInitializationCode(object source,ParameterInfo parameter) {
            string  propertyName = parameter.Name;
            // Relies on each constructor parameter having a public property of the same name,
            // matched exactly first and then ignoring case; otherwise GetProperty returns null and this throws.
            var                 propertyValue  = (source.GetType().GetProperty(propertyName) ?? source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)).GetValue(source);
            // The argument is labelled with the parameter's own name followed by a colon.
            return $"{RenderObjectInitializationCode(propertyValue,propertyName+": ")}";
        }
        public  FormattableString RenderPropertyInitializationCode(object source,PropertyInfo property) {
            string  propertyName =  property.Name;
            var    propertyType  =  property.PropertyType;
            var    propertyvalue =  property.GetValue(source);
           // Emits "Name = value" for one entry of an object initializer.
           return $"{RenderObjectInitializationCode(propertyvalue,propertyName+" = ")}";
        }
    }
}
