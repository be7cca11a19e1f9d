/*
 * Converts a variable's text into a typed value and writes it back as text, so callers can
 * reformat numbers, dates, times, booleans and characters through options. FormatValueAsync reads
 * the type, culture, style, pattern, default and format options, then picks a TypeInformation
 * entry from ParseTypes. That entry's ParseObject tries each requested parse culture in turn until
 * one parser yields a value. The parsed value, or the parsed default, is then formatted with the
 * format culture and the optional format string. When the type is unknown, nothing parses, or any
 * step throws, the original text is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Platform.DependencyInjection;
using Platform.Models;
using Platform.Services;

namespace Platform.Formatters
{
    /// <summary>
    /// Turns the text of a default option into a value; it receives no pattern, styles or culture.
    /// </summary>
    internal delegate object? DefaultParseDelegate(string value);
    /// <summary>
    /// Parses with a given .NET culture, a styles text and an optional pattern; ParseObject treats
    /// a null result as a failed attempt and moves on to the next culture.
    /// </summary>
    internal delegate object? NetParseDelegate(string value, string? pattern, string? styles, CultureInfo culture);
    /// <summary>
    /// Parses with the ConvertExtensions helpers, which are used for the culture name platform; a
    /// null result likewise counts as a failure.
    /// </summary>
    internal delegate object? ValueParseDelegate(string value, string? pattern);

    [Singleton(typeof(IVariableFormattingService))]
    internal class CaseFormatter
        : IVariableFormattingService
    {
        /// <summary>
        /// Holds the three parsers for one target type; several ParseTypes keys point at the same
        /// instance, for example int and int32 both map to IntInfo.
        /// </summary>
        private record TypeInformation(DefaultParseDelegate PlatformParseDefault, ValueParseDelegate PlatformParseValue, NetParseDelegate ValueParse)
        {
            /// <summary>
            /// Walks the comma-separated culture list in order and returns the first non-null value
            /// produced; if there is none, it returns the parsed default, which may itself be null.
            /// </summary>
            public object? ParseObject(string value, string? pattern, string? styles, string? cultureNames, string? @default)
            {
                // The default is parsed before any culture is tried, so an exception from
                // PlatformParseDefault escapes ParseObject even when the value itself would parse;
                // FormatValueAsync's catch then returns the original text. Empty or whitespace
                // defaults become null.
                var defaultValue = string.IsNullOrWhiteSpace(@default) ? null : PlatformParseDefault(@default);

                if (cultureNames is null) cultureNames = string.Empty;
                // Entries are trimmed and empty ones are dropped: "de-DE, ,platform" becomes
                // [de-DE, platform], tried in that order.
                var cultures = cultureNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                // With no culture given, only the platform parsers run.
                if (cultures.Count == 0) cultures.Add("platform");

                foreach (var cultureName in cultures)
                {
                    // The name platform, matched with IsLike, selects the ConvertExtensions
                    // parsers instead of a .NET culture; it can sit anywhere in the list, for
                    // example as a fallback after real cultures.
                    if (cultureName.IsLike("platform"))
                    {
                        // This call is not wrapped in try, so an exception here ends the whole
                        // ParseObject call instead of moving on to the next entry.
                        var result = PlatformParseValue(value, pattern);
                        if (result is not null) return result;
                    }
                    else if (CaseFormatter.TryGetGetCultureInfo(cultureName, out var info))
                    {
                        // Names that TryGetGetCultureInfo rejects are skipped silently. Exceptions
                        // from the .NET parser, such as the ArgumentException TryParse throws for
                        // an invalid styles combination, are swallowed so the next culture still
                        // gets its turn.
                        try
                        {
                            var _result = ValueParse(value, pattern, styles, info);
                            if (_result is not null) return _result;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Reached when every entry failed or was skipped; a null here makes
                // FormatValueAsync return the input text.
                return defaultValue;
            }
        }

        /// <summary>
        /// Maps type option names, compared case-insensitively under the invariant culture, to
        /// their parsers. .NET-style aliases such as int32 or uint8 reuse the same instances as int
        /// and byte, and huge and uhuge map to Int128 and UInt128.
        /// </summary>
        private readonly Dictionary<string, TypeInformation> ParseTypes = new(StringComparer.InvariantCultureIgnoreCase)
        {
            ["byte"] = ByteInfo,
            ["sbyte"] = SByteInfo,
            ["ushort"] = UShortInfo,
            ["short"] = ShortInfo,
            ["uint"] = UIntInfo,
            ["int"] = IntInfo,
            ["long"] = LongInfo,
            ["ulong"] = ULongInfo,
            ["huge"] = HugeInfo,
            ["uhuge"] = UHugeInfo,

            ["int8"] = SByteInfo,
            ["uint8"] = ByteInfo,
            ["int16"] = ShortInfo,
            ["uint16"] = UShortInfo,
            ["int32"] = IntInfo,
            ["uint32"] = UIntInfo,
            ["int64"] = LongInfo,
            ["uint64"] = ULongInfo,
            ["int128"] = HugeInfo,
            ["uint128"] = UHugeInfo,

            ["float"] = FloatInfo,
            ["double"] = DoubleInfo,
            ["decimal"] = DecimalInfo,

            ["boolean"] = BooleanInfo,
            ["string"] = StringInfo,
            ["char"] = CharInfo,

            ["TimeSpan"] = TimeSpanInfo,

            ["DateTime"] = DateTimeInfo,
            ["DateTimeOffset"] = DateTimeOffsetInfo,
        };

        /// <summary>
        /// Turns the style option into NumberStyles with Enum.TryParse, which accepts a name such
        /// as Integer, comma-separated flags such as "AllowLeadingWhite, AllowTrailingWhite", or a
        /// numeric value. The match is case-sensitive, so integer falls back to the type's default
        /// style rather than raising an error.
        /// </summary>
        private static NumberStyles GetNumberStyles(string? style, NumberStyles @default = NumberStyles.None)
        {
            if (style is null) return @default;
            if (Enum.TryParse<NumberStyles>(style, out var result)) return result;
            return @default;
        }

        /// <summary>
        /// Does the same for DateTimeStyles; no null check is needed because Enum.TryParse returns
        /// false for null, which gives the default DateTimeStyles.None.
        /// </summary>
        private static DateTimeStyles GetDateTimeStyles(string? style, DateTimeStyles @default = DateTimeStyles.None)
        {
            if (Enum.TryParse<DateTimeStyles>(style, out var result)) return result;
            return @default;
        }

        /// <summary>
        /// The integer entries share one shape. The platform path converts the pattern text with
        /// ConvertExtensions.ToInt32 and passes that number on. The culture path ignores the
        /// pattern and uses NumberStyles.Integer unless a style is given, so "1,000" fails there
        /// without AllowThousands.
        /// </summary>
        private static TypeInformation ByteInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToByte(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToByte(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!byte.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out byte result)) return null; return result; }
        );

        private static TypeInformation SByteInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToSByte(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToSByte(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!sbyte.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out sbyte result)) return null; return result; }
        );

        private static TypeInformation UShortInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToUInt16(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToUInt16(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!ushort.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out ushort result)) return null; return result; }
        );

        private static TypeInformation ShortInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToInt16(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToInt16(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!short.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out short result)) return null; return result; }
        );

        private static TypeInformation UIntInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToUInt32(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToUInt32(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!uint.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out uint result)) return null; return result; }
        );

        private static TypeInformation IntInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToInt32(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToInt32(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!int.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out int result)) return null; return result; }
        );

        private static TypeInformation ULongInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToUInt64(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToUInt64(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!ulong.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out ulong result)) return null; return result; }
        );

        private static TypeInformation LongInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToInt64(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToInt64(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!long.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out long result)) return null; return result; }
        );

        private static TypeInformation UHugeInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToUInt128(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToUInt128(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!UInt128.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out UInt128 result)) return null; return result; }
        );

        private static TypeInformation HugeInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToInt128(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToInt128(v, ConvertExtensions.ToInt32(p)),
            ValueParse: (v, p, s, c) => { if (!Int128.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out Int128 result)) return null; return result; }
        );

        /// <summary>
        /// The floating parsers fall back to the number styles that the framework uses by default
        /// for each type, so culture parsing accepts decimals unless another style is given.
        /// </summary>
        private static TypeInformation FloatInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToFloat(d, ",."),
            PlatformParseValue: (v, p) => ConvertExtensions.ToFloat(v, p ?? ",."),
            ValueParse: (v, p, s, c) => { if (!float.TryParse(v, GetNumberStyles(s, NumberStyles.Float | NumberStyles.AllowThousands), c, out float result)) return null; return result; }
        );

        private static TypeInformation DoubleInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToDouble(d, ".,"),
            PlatformParseValue: (v, p) => ConvertExtensions.ToDouble(v, p ?? ",."),
            ValueParse: (v, p, s, c) => { if (!double.TryParse(v, GetNumberStyles(s, NumberStyles.Float | NumberStyles.AllowThousands), c, out double result)) return null; return result; }
        );

        private static TypeInformation DecimalInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToDecimal(d, ".,"),
            PlatformParseValue: (v, p) => ConvertExtensions.ToDecimal(v, p ?? ",."),
            ValueParse: (v, p, s, c) => { if (!decimal.TryParse(v, GetNumberStyles(s, NumberStyles.Number), c, out decimal result)) return null; return result; }
        );

        /// <summary>
        /// bool.TryParse takes no culture or style, so every resolvable culture behaves alike here:
        /// it accepts True or False in any letter case, with surrounding white space allowed.
        /// </summary>
        private static TypeInformation BooleanInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToBoolean(d, false),
            PlatformParseValue: (v, p) => ConvertExtensions.ToBoolean(v, (bool?)null),
            ValueParse: (v, p, s, c) => { if (!bool.TryParse(v, out bool result)) return null; return result; }
        );

        /// <summary>
        /// Every path returns the text itself, and string is not IFormattable, so the string type,
        /// which is also the default type, hands back the input unchanged.
        /// </summary>
        private static TypeInformation StringInfo = new(
            PlatformParseDefault: d => d,
            PlatformParseValue: (v, p) => v,
            ValueParse: (v, p, s, c) => v
        );

        /// <summary>
        /// The platform path returns the input string rather than a char; the culture path yields a
        /// char only for exactly one character and otherwise returns null.
        /// </summary>
        private static TypeInformation CharInfo = new(
            PlatformParseDefault: d => d,
            PlatformParseValue: (v, p) => v,
            ValueParse: (v, p, s, c) => { if (!char.TryParse(v, out char result)) return null; return result; }
        );

        /// <summary>
        /// Both TimeSpan paths ignore the pattern, and the culture path also ignores styles.
        /// </summary>
        private static TypeInformation TimeSpanInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToTimeSpan(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToTimeSpan(v),
            ValueParse: (v, p, s, c) => { if (!TimeSpan.TryParse(v, c, out TimeSpan result)) return null; return result; }
        );

        /// <summary>
        /// With a pattern, the culture path requires an exact match through TryParseExact; without
        /// one, it accepts any form that TryParse understands for that culture.
        /// </summary>
        private static TypeInformation DateTimeInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToDateTime(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToDateTime(v, p),
            ValueParse: (v, p, s, c) => { DateTime result; if (p is null ? !DateTime.TryParse(v, c, GetDateTimeStyles(s), out result) : !DateTime.TryParseExact(v, p, c, GetDateTimeStyles(s), out result)) return null; return result; }
        );

        /// <summary>
        /// Works like DateTime, except that the platform path ignores the pattern.
        /// </summary>
        private static TypeInformation DateTimeOffsetInfo = new(
            PlatformParseDefault: d => ConvertExtensions.ToDateTimeOffset(d),
            PlatformParseValue: (v, p) => ConvertExtensions.ToDateTimeOffset(v),
            ValueParse: (v, p, s, c) => { DateTimeOffset result; if (p is null ? !DateTimeOffset.TryParse(v, c, GetDateTimeStyles(s), out result) : !DateTimeOffset.TryParseExact(v, p, c, GetDateTimeStyles(s), out result)) return null; return result; }
        );

        /// <summary>
        /// Resolves a culture name to a CultureInfo. The names invariant, default and ui, matched
        /// with IsLike, are handled before .NET is asked. Whenever false is returned, info is the
        /// invariant culture.
        /// </summary>
        internal static bool TryGetGetCultureInfo(string? name, out CultureInfo info)
        {
            if (name is null)
            {
                info = CultureInfo.InvariantCulture;
                return false;
            }

            if (name.IsLike("invariant"))
            {
                info = CultureInfo.InvariantCulture;
                return true;
            }

            if (name.IsLike("default"))
            {
                // DefaultThreadCurrentCulture stays null until something sets it, so the current
                // thread's culture is the usual result; the ui branch below works the same way.
                info = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
                return true;
            }

            if (name.IsLike("ui"))
            {
                info = CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;
                return true;
            }

            // GetCultureInfo throws CultureNotFoundException for names it does not know, and the
            // catch turns that into a false result.
            try
            {
                info = CultureInfo.GetCultureInfo(name);
                return true;
            }
            catch (Exception)
            {
                info = CultureInfo.InvariantCulture;
                return false;
            }
        }

        /// <inheritdoc />
        public Task<string?> FormatValueAsync(string name, string value, Dictionary<string, string> options, VariableReplacementContext context, CancellationToken cancellationToken)
        {
            try
            {
                // Each option has a long and a short name, and the long one wins when both are
                // present. No type option means string, whose result equals the input.
                if (!options.TryGetValue("type", out var type) &&
                    !options.TryGetValue("t", out type))
                {
                    type = "string";
                }
                else if (type is null)
                {
                    // A type key that is present but holds null also means string.
                    type = "string";
                }

                // An unknown type is not an error: the text passes through untouched.
                if (!this.ParseTypes.TryGetValue(type, out var typeInfo))
                {
                    return Task.FromResult<string?>(value);
                }

                // Culture serves both parsing and formatting unless ParseCultures or FormatCulture
                // overrides that side.
                if (!options.TryGetValue("Culture", out var cultureName) &&
                    !options.TryGetValue("c", out cultureName))
                {
                    cultureName = null;
                }

                // ParseCultures is a comma-separated list handed to ParseObject, and it may
                // include platform.
                if (!options.TryGetValue("ParseCultures", out var cultureNames) &&
                    !options.TryGetValue("pc", out cultureNames))
                {
                    cultureNames = null;
                }

                if (!options.TryGetValue("FormatCulture", out var formatCultureName) &&
                    !options.TryGetValue("fc", out formatCultureName))
                {
                    formatCultureName = null;
                }

                if (!options.TryGetValue("style", out var styles) &&
                    !options.TryGetValue("s", out styles))
                {
                    styles = null;
                }

                // The pattern reaches both kinds of parser: as an exact date pattern for the
                // culture parsers and as input to the ConvertExtensions helpers on the platform
                // path.
                if (!options.TryGetValue("pattern", out var pattern) &&
                    !options.TryGetValue("p", out pattern))
                {
                    pattern = null;
                }

                // The default text is parsed with the type's platform default parser and is used
                // when no culture yields a value.
                if (!options.TryGetValue("default", out var defaultValue) &&
                    !options.TryGetValue("d", out defaultValue))
                {
                    defaultValue = null;
                }

                if (!options.TryGetValue("format", out var format) &&
                    !options.TryGetValue("format", out format))
                {
                    format = null;
                }

                // ParseCultures takes precedence over Culture for parsing. Example: with
                // type=double, c=de-DE, fc=en-US and the value "1,5", de-DE parses 1.5 and en-US
                // then writes "1.5".
                var obj = typeInfo.ParseObject(value, pattern, styles, cultureNames ?? cultureName, defaultValue);
                // Null means that neither the cultures nor the default produced a value.
                if (obj is null) return Task.FromResult<string?>(value);

                // When the format culture is missing or fails to resolve, the output uses the
                // invariant culture.
                if (!TryGetGetCultureInfo(formatCultureName ?? cultureName, out var returnCulture))
                {
                    returnCulture = CultureInfo.InvariantCulture;
                }

                if (format is null)
                {
                    value = string.Format(returnCulture, "{0}", obj);
                }
                else
                {
                    // The format option becomes a composite format item. Example: format N2 builds
                    // "{0:N2}", so 1234.5 under en-US becomes "1,234.50".
                    value = string.Format(returnCulture, $"{{0:{format}}}", obj);
                }

                return Task.FromResult<string?>(value);
            }
            catch (Exception)
            {
            }
            // Any exception, whether from parsing the default, from a platform parser or from
            // formatting, ends here with the original text.
            return Task.FromResult<string?>(value);
        }
    }
}
