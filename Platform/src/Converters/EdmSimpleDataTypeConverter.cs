/*
 * Converts values of a fixed set of simple types to and from invariant-culture strings. CanConvert
 * says whether a type is in the set, TryParse turns text into a boxed value, and Format turns a
 * value back into text. All three unwrap the type with UnwrapNullableType, handle enums first and
 * then switch on the simple type name. Floating values add the INF, -INF and NaN spellings,
 * durations go through Iso8601DurationConverter and byte arrays through Base64Converter, so
 * TryParse and Format act as a pair.
 */
using System.Globalization;
using Platform.Linq;

namespace Platform.Converters;

public static class EdmSimpleDataTypeConverter
{
    /// <summary>
    /// Returns true for exactly the names that TryParse and Format have a case for, plus any enum;
    /// only Type.Name is compared, so the namespace plays no part.
    /// </summary>
    public static bool CanConvert(Type type)
    {
        type = type.UnwrapNullableType();
        if (type.IsEnum) { return true; }

        // Byte[] matches because an array type's Name is the element name followed by brackets.
        switch (type.Name)
        {
            case "String":
            case "UInt16":
            case "UInt32":
            case "UInt64":
            case "Single":
            case "Double":
            case "Byte[]":
            case "Boolean":
            case "Decimal":
            case "Byte":
            case "Guid":
            case "SByte":
            case "Int16":
            case "Int32":
            case "Int64":
            case "DateOnly":
            case "TimeOnly":
            case "TimeSpan":
            case "DateTimeOffset":
                return true;
        }
        return false;
    }

    /// <summary>
    /// A null source is accepted as a null value and returns true whatever the type; bad text and
    /// unsupported types give false instead of an exception.
    /// </summary>
    public static bool TryParse(string source, Type type, out object value)
    {
        if (source == null)
        {
            value = null;
            return true;
        }

        // The catch turns any exception from the parsers, Base64 decoding or the default case into
        // false with a null value.
        try
        {
            type = type.UnwrapNullableType();
            if (type.IsEnum)
            {
                // Case-sensitive because ignoreCase is false; Enum.TryParse also accepts numeric
                // text and comma-separated names.
                bool success = Enum.TryParse(type, source, false, out object actualValue);
                value = actualValue;
                return success;
            }
            switch (type.Name)
            {
                case "String":
                    value = source;
                    return true;

                case "Boolean":
                    // This case always returns true; only the stored value depends on the IsLike
                    // comparison.
                    value = source.IsLike("true");
                    return true;

                case "Byte":
                    // Integer cases share one pattern with the invariant culture and range
                    // checking, so "256" fails for Byte and "-1" fails for the unsigned types.
                    bool success = Byte.TryParse(source, CultureInfo.InvariantCulture, out byte actualValue);
                    value = actualValue;
                    return success;

                case "SByte":
                    success = SByte.TryParse(source, CultureInfo.InvariantCulture, out sbyte sActualValue);
                    value = sActualValue;
                    return success;

                case "Int16":
                    success = Int16.TryParse(source, CultureInfo.InvariantCulture, out short shActualValue);
                    value = shActualValue;
                    return success;

                case "UInt16":
                    success = UInt16.TryParse(source, CultureInfo.InvariantCulture, out ushort ushActualValue);
                    value = ushActualValue;
                    return success;

                case "Int32":
                    success = Int32.TryParse(source, CultureInfo.InvariantCulture, out int iActualValue);
                    value = iActualValue;
                    return success;

                case "UInt32":
                    success = UInt32.TryParse(source, CultureInfo.InvariantCulture, out uint uActualValue);
                    value = uActualValue;
                    return success;

                case "Int64":
                    success = Int64.TryParse(source, CultureInfo.InvariantCulture, out long lActualValue);
                    value = lActualValue;
                    return success;

                case "UInt64":
                    success = UInt64.TryParse(source, CultureInfo.InvariantCulture, out ulong ulActualValue);
                    value = ulActualValue;
                    return success;

                case "Decimal":
                    success = Decimal.TryParse(source, CultureInfo.InvariantCulture, out decimal dActualValue);
                    value = dActualValue;
                    return success;

                case "Single":
                    // A helper checks the INF, -INF and NaN spellings before normal parsing.
                    success = TryParseSingle(source, out float fActualValue);
                    value = fActualValue;
                    return success;

                case "Double":
                    success = TryParseDouble(source, out double dblActualValue);
                    value = dblActualValue;
                    return success;

                case "Guid":
                    success = Guid.TryParse(source, out Guid guidActualValue);
                    value = guidActualValue;
                    return success;

                case "DateOnly":
                    // Only the exact four-digit-year, two-digit-month, two-digit-day layout is
                    // accepted; any other layout fails.
                    success = DateOnly.TryParseExact(source, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateActualValue);
                    value = dateActualValue;
                    return success;

                case "TimeOnly":
                    // Unlike the date case this is a free-form parse, so it also reads the
                    // HH:mm:ss.FFFFFF text that Format writes.
                    success = TimeOnly.TryParse(source, CultureInfo.InvariantCulture, DateTimeStyles.None, out var timeActualValue);
                    value = timeActualValue;
                    return success;

                case "DateTimeOffset":
                    // Only the round-trip "o" layout with its offset is accepted, the same layout
                    // Format writes.
                    success = DateTimeOffset.TryParseExact(source, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset dateTimeActualValue);
                    value = dateTimeActualValue;
                    return success;

                case "TimeSpan":
                    // Durations are read as ISO 8601 text such as PT1H30M, not in the hh:mm:ss
                    // layout.
                    success = Iso8601DurationConverter.TryParse(source, out TimeSpan timeSpanActualValue);
                    value = timeSpanActualValue;
                    return success;

                case "Byte[]":
                    // Base64 decoding throws on bad input rather than returning a flag; the catch
                    // below turns that into false.
                    value = Base64Converter.Decode(source);
                    return true;

                default:
                    // Reached for names CanConvert rejects; the catch below swallows this, so
                    // callers see false.
                    throw new ApplicationException($"Cannot convert type {source.GetType().Name} from edm string format");
            }
        }
        catch (Exception)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// The exact, case-sensitive spellings INF, -INF and NaN are checked first; any other text goes
    /// to invariant Single.TryParse.
    /// </summary>
    private static bool TryParseSingle(string value, out float result)
    {
        switch (value)
        {
            case "INF":
                result = Single.PositiveInfinity;
                return true;
            case "-INF":
                result = Single.NegativeInfinity;
                return true;
            case "NaN":
                result = Single.NaN;
                return true;
            default:
                return Single.TryParse(value, CultureInfo.InvariantCulture, out result);
        }
    }

    private static bool TryParseDouble(string value, out double result)
    {
        switch (value)
        {
            case "INF":
                result = Double.PositiveInfinity;
                return true;
            case "-INF":
                result = Double.NegativeInfinity;
                return true;
            case "NaN":
                result = Double.NaN;
                return true;
            default:
                return Double.TryParse(value, CultureInfo.InvariantCulture, out result);
        }
    }

    /// <summary>
    /// Writes the text TryParse reads back for each supported type and returns null for null. Any
    /// other type throws, and nothing here catches it, so callers should check CanConvert first.
    /// </summary>
    public static string Format(object source)
    {
        if (source == null)
        { return null; }

        var type = source.GetType();

        type = type.UnwrapNullableType();

        // Enums are written by member name, which TryParse reads back; a value with no named
        // member comes out as its number.
        if (type.IsEnum)
        {
            return source.ToString();
        }

        switch (type.Name)
        {
            case "String":
                return (string)source;

            case "Boolean":
                // Lower-case literals, unlike bool.ToString, which gives True or False.
                return ((bool)source ? "true" : "false");

            case "Byte":
                var byteValue = (byte)source;
                return byteValue.ToString(CultureInfo.InvariantCulture);

            case "SByte":
                var sByteValue = (sbyte)source;
                return sByteValue.ToString(CultureInfo.InvariantCulture);

            case "Int16":
                var int16Value = (short)source;
                return int16Value.ToString(CultureInfo.InvariantCulture);

            case "UInt16":
                var uint16Value = (ushort)source;
                return uint16Value.ToString(CultureInfo.InvariantCulture);

            case "Int32":
                int intValue = (int)source;
                return intValue.ToString(CultureInfo.InvariantCulture);

            case "UInt32":
                var uintValue = (uint)source;
                return uintValue.ToString(CultureInfo.InvariantCulture);

            case "Int64":
                var longValue = (long)source;
                return longValue.ToString(CultureInfo.InvariantCulture);

            case "UInt64":
                var ulongValue = (ulong)source;
                return ulongValue.ToString(CultureInfo.InvariantCulture);

            case "Decimal":
                var decimalValue = (decimal)source;
                return decimalValue.ToString(CultureInfo.InvariantCulture);

            case "Single":
                var floatValue = (float)source;
                return FormatSingle(floatValue);

            case "Double":
                var doubleValue = (double)source;
                return FormatDouble(doubleValue);

            case "Guid":
                Guid guidValue = (Guid)source;
                return guidValue.ToString();

            case "DateOnly":
                var dateValue = (DateOnly)source;
                return dateValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            case "TimeOnly":
                var timeValue = (TimeOnly)source;
                // FFFFFF drops trailing zeros and the point itself, so 7:05:30.25 gives
                // 07:05:30.25 and a whole second such as 7:05:30 gives 07:05:30.
                return timeValue.ToString("HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture);

            case "DateTimeOffset":
                DateTimeOffset dateTimeValue = (DateTimeOffset)source;
                return dateTimeValue.ToString("o", CultureInfo.InvariantCulture);

            case "TimeSpan":
                TimeSpan timeSpanValue = (TimeSpan)source;
                return Iso8601DurationConverter.Format(timeSpanValue);

            case "Byte[]":
                byte[] byteArrayValue = (byte[])source;
                return Base64Converter.Encode(byteArrayValue);
        }
        throw new ApplicationException($"Cannot convert type {source.GetType().Name} to edm string format");
    }

    /// <summary>
    /// Writes the infinities with the INF and -INF spellings that TryParseSingle reads; other
    /// values use invariant ToString.
    /// </summary>
    private static string FormatSingle(float value)
    {
        if (value == Single.NegativeInfinity) { return "-INF"; }
        if (value == Single.PositiveInfinity) { return "INF"; }
        if (value == Single.NaN) { return "NaN"; }
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static string FormatDouble(double value)
    {
        if (value == Double.NegativeInfinity) { return "-INF"; }
        if (value == Double.PositiveInfinity) { return "INF"; }
        if (value == Double.NaN) { return "NaN"; }
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
