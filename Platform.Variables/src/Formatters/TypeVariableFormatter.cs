/*
 * Converts between text and typed values through TypeInformation. GetValueAsync parses a string
 * into the type named by the "type" or "t" option, using the optional pattern, style, default and
 * cultures, and sets ValueConverted in the context only when a new value results. FormatValueAsync
 * goes the other way: it turns a non-string value of the named or runtime type into text with an
 * optional format and culture, and sets ValueFormatted. Most options are read under a long key
 * first and a short key second, and a missing option becomes null.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables.Formatters
{
    internal class TypeVariableFormatter : VariableFormattingBase
    {
        public override Task<object> GetValueAsync (string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {
            // 非字符串返回原信息
            if (value is not string text)
            {
                return Task.FromResult<object>(value);
            }

            // 没有类型名返回原信息
            if (!options.TryGetValue("type", out var typename) && !options.TryGetValue("t", out typename))
            {
                return Task.FromResult<object>(value);
            }

            // A type name that yields no TypeInformation leaves the text unparsed.
            if (TypeInformation.Get(typename) is not TypeInformation typeInformation)
            {
                return Task.FromResult<object>(value);
            }

            if (!options.TryGetValue("Cultures", out var parseItems) && !options.TryGetValue("c", out parseItems))
            {
                parseItems = null;
            }

            if (!options.TryGetValue("ParseCultures", out var parseCultures) && !options.TryGetValue("pc", out parseCultures))
            {
                parseCultures = null;
            }

            if(!options.TryGetValue("style", out var style) && !options.TryGetValue("s", out style))
            {
                style = null;
            }

            if(!options.TryGetValue("parse", out var pattern) && !options.TryGetValue("p", out pattern))
            {
                pattern = null;
            }

            if(!options.TryGetValue("default", out var defaultValue) && !options.TryGetValue("d", out defaultValue))
            {
                defaultValue = null;
            }

            // The culture falls from ParseCultures to Cultures to context.DefaultCultures, so with
            // only "c" set its value is used, and with neither set the context default applies.
            var result = typeInformation.ParseObject(text, pattern, style, parseCultures ?? parseItems ?? context.DefaultCultures, defaultValue);

            // 更改了原始值标记已转换
            if (result == null || result.Equals(value))
            {
                return Task.FromResult<object>(value);
            }

            // The flag is set only when parsing produced a new value.
            context.SetEntry(VariableFormattingBase.ValueConverted, true);
            return Task.FromResult<object>(result ?? value);
        }
        public override Task<object> FormatValueAsync (string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {
            // Null and already formatted text are returned as is.
            if (value is null || value is string text)
            {
                return Task.FromResult<object>(value);
            }

            // An explicit type option wins over the value's runtime type.
            var typeInformation = options.TryGetValue("type", out var typename) || options.TryGetValue("t", out typename) ? TypeInformation.Get(typename) : TypeInformation.Get(value.GetType());
            if (typeInformation is null)
            {
                return Task.FromResult<object>(value);
            }

            // The runtime type must equal DataType exactly, so a value of any other type passes
            // through unformatted.
            if(value.GetType() != typeInformation.DataType)
            {
                return Task.FromResult<object>(value);
            }

            if (!options.TryGetValue("Cultures", out var parseItems) && !options.TryGetValue("c", out parseItems))
            {
                parseItems = null;
            }

            if (!options.TryGetValue("FormatCulture", out var parseCultures) && !options.TryGetValue("fc", out parseCultures))
            {
                parseCultures = null;
            }

            if (!options.TryGetValue("format", out var format) && !options.TryGetValue("format", out format))
            {
                format = null;
            }

            // If no culture can be obtained from the chosen text, formatting falls back to the
            // invariant culture.
            if(!TypeInformation.TryGetGetCultureInfo(parseCultures ?? parseItems ?? context.DefaultCultures, out var culture))
            {
                culture = CultureInfo.InvariantCulture;
            }

            // With format "N2", value 1234.5m and the invariant culture, the pattern becomes
            // "{0:N2}" and yields "1,234.50"; with no format the value's default text is produced.
            var val = string.Format(culture, format == null ? "{0}" : "{0:" + format + "}", value);
            context.SetEntry(VariableFormattingBase.ValueFormatted, true);
            return Task.FromResult<object>(val);
        }
    }
}
