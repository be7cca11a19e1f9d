/*
 * Maps type names such as "int32" or "DateTime" to a record holding the target type and three
 * parsers, then parses text through an ordered list of cultures. ParseObject walks that list: the
 * name "platform" uses the platform parser with the pattern only, any other name is turned into a
 * CultureInfo and handed to the .NET TryParse parser together with a NumberStyles or
 * DateTimeStyles value taken from the styles text. The first non-null result wins; if none
 * succeeds, the parsed default text is returned. Lookups go through one static, case-insensitive
 * table in which several aliases share one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Platform.Variables.Models
{
    internal record TypeInformation
    {
        public TypeInformation(Type DataType, DefaultParseDelegate PlatformParseDefault, ValueParseDelegate PlatformParseValue, NetParseDelegate ValueParse)
        {
            this.DataType = DataType;
            this.PlatformParseDefault = PlatformParseDefault;
            this.PlatformParseValue = PlatformParseValue;
            this.ValueParse = ValueParse;
        }

        /// <summary>
        /// Record equality compares this contract and the four members, so two instances are equal
        /// only when their delegates are equal as well.
        /// </summary>
        protected virtual Type EqualityContract => typeof( TypeInformation);

        public Type DataType { get; init; }
        public DefaultParseDelegate PlatformParseDefault { get; init; }
        public ValueParseDelegate PlatformParseValue { get; init; }
        public NetParseDelegate ValueParse { get; init; }

        public void Deconstruct(out Type DataType, out DefaultParseDelegate PlatformParseDefault, out ValueParseDelegate PlatformParseValue, out NetParseDelegate ValueParse)
        {
            DataType = this.DataType;
            PlatformParseDefault = this.PlatformParseDefault;
            PlatformParseValue = this.PlatformParseValue;
            ValueParse = this.ValueParse;
        }

        /// <summary>
        /// Each entry pairs three parsers: one for the default text, one for values where the
        /// pattern string supplies the radix argument through ToInt32(10, 10), and a .NET TryParse
        /// that gives null instead of throwing on bad input.
        /// </summary>
        static TypeInformation ByteInfo = new TypeInformation(
            typeof(byte),
            d => d.ToByte(radix: 10),
            (v, p) => v.ToByte(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                // When the styles text is null or not a NumberStyles name, NumberStyles.Integer
                // applies, which allows signs and surrounding whitespace but no decimal point or
                // thousands separators.
                if (!byte.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation SByteInfo = new TypeInformation(
            typeof(sbyte),
            d => d.ToSByte(radix: 10),
            (v, p) => v.ToSByte(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!sbyte.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation UShortInfo = new TypeInformation(
            typeof(ushort),
            d => d.ToUInt16(radix: 10),
            (v, p) => v.ToUInt16(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!ushort.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation ShortInfo = new TypeInformation(
            typeof(short),
            d => d.ToInt16(radix: 10),
            (v, p) => v.ToInt16(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!short.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation UIntInfo = new TypeInformation(
            typeof(uint),
            d => d.ToUInt32(radix: 10),
            (v, p) => v.ToUInt32(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!uint.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation IntInfo = new TypeInformation(
            typeof(int),
            d => d.ToInt32(radix: 10),
            (v, p) => v.ToInt32(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!int.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation ULongInfo = new TypeInformation(
            typeof(ulong),
            d => d.ToUInt64(radix: 10),
            (v, p) => v.ToUInt64(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!ulong.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation LongInfo = new TypeInformation(
            typeof(long),
            d => d.ToInt64(radix: 10),
            (v, p) => v.ToInt64(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!long.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation UHugeInfo = new TypeInformation(
            typeof(UInt128),
            d => d.ToUInt128(radix: 10),
            (v, p) => v.ToUInt128(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!UInt128.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation HugeInfo = new TypeInformation(
            typeof(Int128),
            d => d.ToInt128(radix: 10),
            (v, p) => v.ToInt128(radix: p.ToInt32(10, 10)),
            (v, p, s, c) =>
            {
                if (!Int128.TryParse(v, GetNumberStyles(s, NumberStyles.Integer), c, out var value))
                    return null;
                return value;
            }
        );

        /// <summary>
        /// The floating types hand a two-character string to the extension parsers, and a pattern,
        /// when given, replaces it for values but not for the default text.
        /// </summary>
        static TypeInformation FloatInfo = new TypeInformation(
            typeof(float),
            d => d.ToFloat(",."),
            (v, p) => v.ToFloat(p ?? ",."),
            (v, p, s, c) =>
            {
                // NumberStyles.Float has no thousands separator: "1,5" under nl-NL parses to 1.5,
                // while under en-US it fails and yields null, so the next culture is tried.
                if (!float.TryParse(v, GetNumberStyles(s, NumberStyles.Float), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation DoubleInfo = new TypeInformation(
            typeof(double),
            d => d.ToDouble(".,"),
            (v, p) => v.ToDouble(p ?? ",."),
            (v, p, s, c) =>
            {
                if (!double.TryParse(v, GetNumberStyles(s, NumberStyles.Float), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation DecimalInfo = new TypeInformation(
            typeof(decimal),
            d => d.ToDecimal(".,"),
            (v, p) => v.ToDecimal(p ?? ",."),
            (v, p, s, c) =>
            {
                // Decimal falls back to NumberStyles.Any, so currency symbols and thousands
                // separators are accepted as well.
                if (!decimal.TryParse(v, GetNumberStyles(s, NumberStyles.Any), c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation BooleanInfo = new TypeInformation(
            typeof(bool),
            d => d.ToBoolean(false),
            (v, p) => v.ToBoolean(default),
            (v, p, s, c) =>
            {
                // bool.TryParse ignores the pattern, styles and culture and accepts only "True" or
                // "False" in any casing, with surrounding whitespace allowed.
                if (!bool.TryParse(v, out var value))
                    return null;
                return value;
            }
        );

        /// <summary>
        /// All three parsers return the input as is, so in ParseObject the first culture tried
        /// yields the value and the default is only reached when the value is null.
        /// </summary>
        static TypeInformation StringInfo = new TypeInformation(
            typeof(string),
            d => d,
            (v, p) => v,
            (v, p, s, c) => v
        );

        /// <summary>
        /// char.TryParse succeeds only for a string of exactly one character; anything else becomes
        /// null.
        /// </summary>
        static TypeInformation CharInfo = new TypeInformation(
            typeof(char),
            d => char.TryParse(d, out var ch) ? ch : (object?)null,
            (v, p) => char.TryParse(v, out var ch) ? ch : (object?)null,
            (v, p, s, c) =>
            {
                if (!char.TryParse(v, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation TimeSpanInfo = new TypeInformation(
            typeof(TimeSpan),
            d => d.ToTimeSpan(),
            (v, p) => v.ToTimeSpan(),
            (v, p, s, c) =>
            {
                // Culture-aware, but the pattern and styles are not used for TimeSpan.
                if (!TimeSpan.TryParse(v, c, out var value))
                    return null;
                return value;
            }
        );

        static TypeInformation DateTimeInfo = new TypeInformation(
            typeof(DateTime),
            d => d.ToDateTime(default),
            (v, p) => v.ToDateTime(p),
            (v, p, s, c) =>
            {
                // Without a pattern, free-form parsing under the culture is used; with one, the
                // text must match that format exactly, e.g. pattern "yyyy-MM-dd" accepts
                // "2020-01-31" but rejects "31-01-2020".
                if (!(p is null ? DateTime.TryParse(v, c, GetDateTimeStyles(s, DateTimeStyles.None), out var value) : DateTime.TryParseExact(v, p, c, GetDateTimeStyles(s, DateTimeStyles.None), out value)))
                    return null;
                return value;
            }
        );

        static TypeInformation DateTimeOffsetInfo = new TypeInformation(
            typeof(DateTimeOffset),
            d => d.ToDateTimeOffset(default),
            (v, p) => v.ToDateTimeOffset(default),
            (v, p, s, c) =>
            {
                if (!(p is null ? DateTimeOffset.TryParse(v, c, GetDateTimeStyles(s, DateTimeStyles.None), out var value) : DateTimeOffset.TryParseExact(v, p, c, GetDateTimeStyles(s, DateTimeStyles.None), out value)))
                    return null;
                return value;
            }
        );

        /// <summary>
        /// Keys are matched case-insensitively under the invariant culture, so "INT32", "int32" and
        /// "int" all return the same IntInfo instance; "huge" and "int128" map to Int128.
        /// </summary>
        static Dictionary<string, TypeInformation> ParseTypes = new Dictionary<string, TypeInformation>(StringComparer.InvariantCultureIgnoreCase)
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
            ["DateTimeOffset"] = DateTimeOffsetInfo
        };

        /// <summary>
        /// Enum.TryParse accepts a single flag name, a comma-separated list of flag names such as
        /// "AllowLeadingSign, AllowThousands", or a number; it is case-sensitive, and anything it
        /// rejects falls back to the default.
        /// </summary>
        static NumberStyles GetNumberStyles(string? style, NumberStyles @default = NumberStyles.None)
        {
            if (style is null)
                return @default;
            if (Enum.TryParse<NumberStyles>(style, out var styles))
                return styles;
            return @default;
        }

        static DateTimeStyles GetDateTimeStyles(string? style, DateTimeStyles @default = DateTimeStyles.None)
        {
            if (style is null)
                return @default;
            if (Enum.TryParse<DateTimeStyles>(style, out var styles))
                return styles;
            return @default;
        }

        /// <summary>
        /// Only the part before the first comma is used, so "en-US,nl-NL" resolves to en-US; the
        /// words "invariant", "default" and "ui" select process-wide cultures. A null name or an
        /// unknown culture sets the invariant culture and returns false.
        /// </summary>
        public static bool TryGetGetCultureInfo(string? name, out CultureInfo info)
        {
            if (name is null)
            {
                info = CultureInfo.InvariantCulture;
                return false;
            }

            name = name.Split(',').First();

            if (name.IsLike("invariant"))
            {
                info = CultureInfo.InvariantCulture;
                return true;
            }

            if (name.IsLike("default"))
            {
                // DefaultThreadCurrentCulture is null unless it has been set for the process, in
                // which case the calling thread's culture is used.
                info = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
                return true;
            }

            if (name.IsLike("ui"))
            {
                info = CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;
                return true;
            }

            try
            {
                // GetCultureInfo throws CultureNotFoundException for names it does not know; the
                // catch turns that into a false result.
                info = CultureInfo.GetCultureInfo(name);
                return true;
            }
            catch (Exception)
            {
                info = CultureInfo.InvariantCulture;
                return false;
            }
        }

        /// <summary>
        /// Returns null for names that are not in the table.
        /// </summary>
        public static TypeInformation? Get(string name)
        {
            if (!ParseTypes.TryGetValue(name, out var info))
                return null;
            return info;
        }

        /// <summary>
        /// Each target type has exactly one instance in the table, so the first match is the only
        /// match, whichever alias comes first.
        /// </summary>
        public static TypeInformation? Get(Type type)
        {
            var infos = ParseTypes.Values.Where(v => v.DataType == type).Take(1);
            if (!infos.Any())
                return null;
            return infos.First();
        }

        public object? ParseObject(string value, string? pattern, string? styles, string? cultureNames, string? @default)
        {
            // The default is parsed before any attempt, even when it is never needed, and this
            // call sits outside the try, so anything it throws leaves ParseObject.
            object? defaultDefault = string.IsNullOrWhiteSpace(@default) ? null : PlatformParseDefault(@default);

            if (cultureNames is null)
                cultureNames = string.Empty;

            // Culture names are trimmed and empty entries dropped, so null, "" or " , " all reduce
            // to the single "platform" attempt below.
            var cultures = cultureNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (cultures.Count == 0)
                cultures.Add("platform");

            foreach (var cultureName in cultures)
            {
                CultureInfo culture;
                if (cultureName.IsLike("platform"))
                {
                    // Unlike the culture path, this call is not inside the try, and it receives
                    // only the pattern, not the styles or a culture.
                    var platformResult = PlatformParseValue(value, pattern);
                    if (platformResult is null)
                        continue;
                    return platformResult;
                }

                // Names that do not resolve to a culture are skipped instead of falling back to
                // the invariant culture.
                if (!TryGetGetCultureInfo(cultureName, out culture))
                    continue;

                try
                {
                    var result = ValueParse(value, pattern, styles, culture);
                    if (result is not null)
                        return result;
                }
                catch (Exception)
                {
                    // An exception from one culture's parser is treated like a failed parse, and
                    // the next culture is tried.
                    continue;
                }
            }

            return defaultDefault;
        }

    }
}
