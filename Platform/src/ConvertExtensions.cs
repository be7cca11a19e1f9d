using System.Globalization;
using System.Reflection;
using System.Text;
using Platform;

#pragma warning disable CS1591
#pragma warning disable IDE0060

namespace Platform
{
    /// <summary>
    /// All members are static. The two alphabet fields are the only shared state, and nothing in
    /// this class writes to them after initialization.
    /// </summary>
    public static class ConvertExtensions
    {
        /// <summary>
        /// The 36 symbols are the digits followed by the uppercase letters, so a symbol's index is
        /// its digit value: 'A' is 10 and 'Z' is 35. The int-radix overloads take Substring(0,
        /// radix), which gives "0123456789ABCDEF" for radix 16; a radix above 36 or below zero
        /// makes Substring throw.
        /// </summary>
        private static string _AplhaDecimal = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Uses the same ordering with 'I', 'O' and 'S' left out, leaving 33 symbols. Digit values
        /// after 'H' therefore differ from _AplhaDecimal: here 'J' is 18 and 'Z' is 32.
        /// </summary>
        private static string _SafeAplhaDecimal = "0123456789ABCDEFGHJKLMNPQRTUVWXYZ";

        /// <summary>
        /// Reads source left to right as a number whose most significant digit comes first and
        /// whose digit values are indexes into radix. Matching is case-sensitive. For example, "1Z"
        /// with _AplhaDecimal gives 1 * 36 + 35 = 71.
        /// </summary>
        public static decimal? RadixDecode(this string source, string radix)
        {
            decimal result = 0;
            for (int i = 0; i < source.Length; i++)
            {
                int nextDigit = radix.IndexOf(source[i]);
                // The first character that is not in the alphabet ends decoding and returns the
                // value read so far. So "1Z-" still gives 71, "-1" gives 0, and an empty source
                // gives 0.
                if (nextDigit == -1)
                    return result;
                decimal next = result * radix.Length + nextDigit;
                if (next < result)
                    return null;
                result = next;
            }
            return result;
        }

        /// <summary>
        /// Produces the least significant digit first and inserts each one at the front of the
        /// buffer, so the finished string has its most significant digit first. The Truncate calls
        /// drop any fractional part of value.
        /// </summary>
        public static string RadixEncode(this decimal value, int length, string radix)
        {
            var buffer = new StringBuilder();
            var digits = radix.ToCharArray();
            // When length is not -1, exactly length digits are produced: short values get leading
            // zero symbols and the high digits of long values are lost. With _AplhaDecimal, 71 and
            // length 4 give "001Z", and 71 and length 1 give "Z". When length is -1, the loop runs
            // until value reaches zero. The buffer.Length == 0 term forces at least one digit, so
            // zero encodes as "0" and a length of 0 still yields one digit.
            for (int i = 0; (length != -1 && i < length) || (length == -1 && value != 0 || buffer.Length == 0); i++)
            {
                // For 71 in base 36, the first pass takes 71 % 36 = 35 ('Z') and leaves 1. The
                // second pass takes 1 ('1') and leaves 0.
                int digit = (int) decimal.Truncate(value % radix.Length);
                value = decimal.Truncate(value / radix.Length);
                buffer.Insert(0, digits, digit, 1);
            }
            return buffer.ToString();
        }

        /// <summary>
        /// The trailing-value overloads return value when parsing fails; "x".ToSByte(10, (sbyte)5)
        /// gives 5.
        /// </summary>
        public static sbyte? ToSByte(this string source,int radix, sbyte? value)
            => source.ToSByte(radix) ?? value;

        public static sbyte ToSByte(this string source, int radix, sbyte value)
            => source.ToSByte(radix) ?? value;

        /// <summary>
        /// The default radix of 10 gives the alphabet "0123456789".
        /// </summary>
        public static sbyte? ToSByte(this string source, int radix = 10)
            => source.ToSByte(_AplhaDecimal.Substring(0,radix));

        /// <summary>
        /// Accepts an optional leading '+' or '-' followed only by alphabet symbols. Anything else,
        /// an empty string or a lone sign gives null. The source is upper-cased before lookup, so a
        /// caller-supplied alphabet must use uppercase letters for letters to ever match.
        /// </summary>
        public static sbyte? ToSByte(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            sbyte result = 0;
            // Negative input accumulates toward MinValue using negated digits, so the full range
            // parses: "-128" fits even though "128" does not.
            sbyte cutoff = source[0] == '-' ? sbyte.MinValue : sbyte.MaxValue;

            if (source[0] == '-' || source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);

                if (digit == -1) // invalid character
                    return null;

                // Math.Sign(cutoff) is -1 for negative input and 1 otherwise, which turns each
                // digit into the amount to add in the direction of the sign.
                digit *= Math.Sign(cutoff);

                // Rejects a step when result * base + digit would pass the cutoff. For "-128",
                // after "-12" the test is 12 > |(-128 + 8) / 10| = 12, which is false, so -128 is
                // accepted. For "128" the test is 12 > (127 - 8) / 10 = 11, which is true, so the
                // result is null.
                if (Math.Abs(result) > Math.Abs((cutoff - digit) / radixes.Length)) // overflow
                    return null;

                // The casts back to sbyte are needed because sbyte arithmetic produces int. The
                // bound check above keeps the value in range.
                result = (sbyte) (result * radixes.Length);
                result += (sbyte) digit;
            }
            return result;
        }

        public static short? ToInt16(this string source, int radix, short? value)
            => source.ToInt16(radix) ?? value;

        public static short ToInt16(this string source, int radix, short value)
            => source.ToInt16(radix) ?? value;

        public static short? ToInt16(this string source, int radix = 10)
            => source.ToInt16(_AplhaDecimal.Substring(0, radix));

        /// <summary>
        /// Uses the same algorithm as the sbyte parser with short bounds: "-32768" parses, while
        /// "32768" fails at its last digit because 3276 &gt; (32767 - 8) / 10 = 3275.
        /// </summary>
        public static short? ToInt16(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            short result = 0;
            short cutoff = source[0] == '-' ? short.MinValue : short.MaxValue;

            if (source[0] == '-' || source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);

                if (digit == -1) // invalid character
                    return null;

                digit *= Math.Sign(cutoff);

                if (Math.Abs(result) > Math.Abs((cutoff - digit) / radixes.Length)) // overflow
                    return null;

                result = (short) (result * radixes.Length);
                result += (short) digit;
            }
            return result;
        }

        public static int? ToInt32(this string source, int radix, int? value)
            => source.ToInt32(radix) ?? value;

        public static int ToInt32(this string source, int radix, int value)
            => source.ToInt32(radix) ?? value;

        public static int? ToInt32(this string source, int radix = 10)
            => source.ToInt32(_AplhaDecimal.Substring(0, radix));

        public static int? ToInt32(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            // Every '.' and ',' is removed before the sign is read, so digit-group marks are
            // accepted anywhere: "1.000.000" parses as 1000000 and "1,5" as 15. A string made only
            // of these marks becomes empty and returns null below. The other integer parsers treat
            // these marks as invalid characters under the default alphabet.
            source = source.Replace(".", "");
            source = source.Replace(",", "");

            if (source.Length == 0)
                return null;

            int result = 0;
            // Using int.MinValue as the negative cutoff lets "-2147483648" parse.
            int cutoff = source[0] == '-' ? int.MinValue : int.MaxValue;

            if (source[0] == '-' || source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);

                if (digit == -1) // invalid character
                    return null;

                digit *= Math.Sign(cutoff);

                if (Math.Abs(result) > Math.Abs((cutoff - digit) / radixes.Length)) // overflow
                    return null;

                result *= radixes.Length;
                result += digit;
            }
            return result;
        }

        public static long? ToInt64(this string source, int radix, long? value)
            => source.ToInt64(radix) ?? value;
        
        public static long ToInt64(this string source, int radix, long value)
            => source.ToInt64(radix) ?? value;

        public static long? ToInt64(this string source, int radix = 10)
            => source.ToInt64(_AplhaDecimal.Substring(0, radix));

        public static long? ToInt64(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            long result = 0;
            // Uses the same scheme with long bounds, so "-9223372036854775808" parses.
            long cutoff = source[0] == '-' ? long.MinValue : long.MaxValue;

            if (source[0] == '-' || source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);

                if (digit == -1) // invalid character
                    return null;

                digit *= Math.Sign(cutoff);

                if (Math.Abs(result) > Math.Abs((cutoff - digit) / radixes.Length)) // overflow
                    return null;

                result *= radixes.Length;
                result += digit;
            }

            return result;
        }

        public static Int128 ToInt128(this string source, int radix, Int128 @default)
            => source.ToInt128(radix) ?? @default;

        public static Int128? ToInt128(this string source, int radix, Int128? @default)
            => source.ToInt128(radix) ?? @default;

        public static Int128? ToInt128(this string source, int radix = 10)
            => source.ToInt128(_AplhaDecimal.Substring(0, radix));

        public static Int128? ToInt128(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            Int128 cutoff = source[0] == '-' ? Int128.MinValue : Int128.MaxValue;

            if (source[0] == '-' || source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            Int128 result = 0;
            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);
                // Unlike the narrower signed parsers, this loop passes over characters that are
                // not in the alphabet instead of rejecting them.
                if (digit != -1)
                {
                    // Negating the digit for negative input does the job that Math.Sign does in
                    // the narrower parsers.
                    if (cutoff < 0)
                        digit *= (-1);
                    Int128 cutoffFix = (cutoff - digit) / radixes.Length;

                    if (cutoffFix < 0 && result < cutoffFix)
                        return cutoffFix;
                    if (cutoffFix > 0 && result > cutoffFix)
                        return cutoffFix;
                    result *= radixes.Length;
                    result += digit;
                }
            }

            return result;
        }

        public static byte ToByte(this string source, int radix, byte @default)
            => source.ToByte(radix) ?? @default;

        public static byte? ToByte(this string source, int radix, byte? @default)
            => source.ToByte(radix) ?? @default;

        public static byte? ToByte(this string source, int radix = 10)
            => source.ToByte(_AplhaDecimal.Substring(0, radix));

        /// <summary>
        /// Only a leading '+' is stripped. A '-' is not in the alphabet, so a negative string gives
        /// null.
        /// </summary>
        public static byte? ToByte(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            int @base = radixes.Length;
            int cutoff = byte.MaxValue;
            // An int accumulator lets result * base be computed without byte wraparound. The
            // overflow check keeps the value at or below 255, so the final cast is exact.
            int result = 0;

            if (source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);

                if (digit == -1) // invalid character
                    return null;

                // For "255", the last step tests 25 > (255 - 5) / 10 = 25, which is false, so the
                // value is accepted. For "256" it tests 25 > (255 - 6) / 10 = 24, which is true,
                // so the result is null.
                if (result > (cutoff - digit) / @base) // overflow
                    return null;

                result *= @base;
                result += digit;
            }

            return (byte) result;
        }

        public static ushort? ToUInt16(this string source, int radix, ushort? value)
            => source.ToUInt16(radix) ?? value;

        public static ushort ToUInt16(this string source, int radix, ushort value)
            => source.ToUInt16(radix) ?? value;

        public static ushort? ToUInt16(this string source, int radix = 10)
            => source.ToUInt16(_AplhaDecimal.Substring(0, radix));

        /// <summary>
        /// Same scheme as ToByte with a uint accumulator and ushort.MaxValue as the cutoff: "65535"
        /// parses, and "65536" fails because 6553 &gt; (65535 - 6) / 10 = 6552.
        /// </summary>
        public static ushort? ToUInt16(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            int @base = radixes.Length;
            uint cutoff = ushort.MaxValue;
            uint result = 0;

            if (source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);

                if (digit == -1) // invalid character
                    return null;

                if (result > (cutoff - digit) / @base) // overflow
                    return null;

                result *= (ushort) @base;
                result += (ushort) digit;
            }

            return (ushort) result;
        }

        public static uint? ToUInt32(this string source, int radix, uint? value)
            => source.ToUInt32(radix) ?? value;

        public static uint ToUInt32(this string source, int radix, uint value)
            => source.ToUInt32(radix) ?? value;

        public static uint? ToUInt32(this string source, int radix = 10)
            => source.ToUInt32(_AplhaDecimal.Substring(0, radix));

        /// <summary>
        /// Same scheme with uint.MaxValue as the cutoff: "4294967295" parses and "4294967296" gives
        /// null.
        /// </summary>
        public static uint? ToUInt32(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            int @base = radixes.Length;
            uint cutoff = uint.MaxValue;
            uint result = 0;

            if (source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);

                if (digit == -1) // invalid character
                    return null;

                if (result > (cutoff - digit) / @base) // overflow
                    return null;

                result *= (uint) @base;
                result += (uint) digit;
            }

            return result;
        }

        public static ulong ToUInt64(this string source, int radix, ulong value)
            => source.ToUInt64(radix) ?? value;

        public static ulong? ToUInt64(this string source, int radix, ulong? value)
            => source.ToUInt64(radix) ?? value;

        public static ulong? ToUInt64(this string source, int radix = 10)
            => source.ToUInt64(_AplhaDecimal.Substring(0, radix));

        public static ulong? ToUInt64(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            int @base = radixes.Length;
            ulong cutoff = ulong.MaxValue;
            ulong result = 0;

            if (source[0] == '+')
                source = source.Substring(1).ToUpper();
            else
                source = source.ToUpper();

            if (source.Length == 0)
                return null;

            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);

                if (digit == -1) // invalid character
                    return null;

                // Casting digit to ulong keeps the subtraction unsigned. Because digit never
                // exceeds 35, cutoff - digit stays far above zero.
                if (result > ((cutoff - (ulong) digit) / (ulong) @base)) // overflow
                    return null;

                result *= (ulong) @base;
                result += (ulong) digit;
            }

            return result;
        }

        public static UInt128? ToUInt128(this string source, int radix, UInt128? @default)
            => source.ToUInt128(radix) ?? @default;

        public static UInt128 ToUInt128(this string source, int radix, UInt128 @default)
            => source.ToUInt128(radix) ?? @default;

        public static UInt128? ToUInt128(this string source, int radix = 10)
            => source.ToUInt128(_AplhaDecimal.Substring(0, radix));

        public static UInt128? ToUInt128(this string source, string radixes)
        {
            if (source == null || source.Length == 0)
                return null;

            if (source[0] == '+' || source[0] == '-')
                source = source.Substring(1);

            source = source.ToUpper();

            if (source.Length == 0)
                return null;

            UInt128 cutoff = source[0] == '-' ? UInt128.MinValue : UInt128.MaxValue;
            UInt128 result = 0;
            // As in ToInt128, characters that are not in the alphabet are passed over instead of
            // rejected.
            for (int i = 0; i < source.Length; i++)
            {
                int digit = radixes.IndexOf(source[i]);
                if (digit != -1)
                {
                    if (cutoff < 0)
                        digit *= (-1);
                    UInt128 cutoffFix = (cutoff - (UInt128) digit) / (UInt128)radixes.Length;

                    if (cutoffFix < 0 && result < cutoffFix)
                        return cutoffFix;
                    if (cutoffFix > 0 && result > cutoffFix)
                        return cutoffFix;
                    result *= (UInt128) radixes.Length;
                    result += (UInt128) digit;
                }
            }

            return result;
        }


        public static decimal ToDecimal(this string source, string separators, decimal @default)
            => source.ToDecimal(separators) ?? @default;

        public static decimal? ToDecimal(this string source, string separators, decimal? @default)
            => source.ToDecimal(separators) ?? @default;

        /// <summary>
        /// Splits the text at one separator and reads each side as an unsigned base-10 integer with
        /// ToUInt64. The whole part is added as is, and the fraction is scaled down by its digit
        /// count.
        /// </summary>
        public static decimal? ToDecimal(this string source, string separators = ".,")
        {
            if (source == null || source.Length == 0)
                return null;

            bool isNegative = false;
            {
                // The first '+' or '-' anywhere in the string sets the sign and is removed, so
                // "5-" and "-5" both read as -5. A second sign character stays in the text and
                // makes ToUInt64 fail, so "--5" gives null.
                int pos = source.IndexOfAny(new char[] { '-', '+' });
                if (pos != -1)
                {
                    isNegative = source[pos] == '-';
                    source = source.Remove(pos, 1);
                }
            }

            if (source.Length == 0)
                return null;

            int separatorPos = -1;
            // Each separator that occurs exactly once claims separatorPos, and a later separator
            // in the list overrides an earlier one. A separator that occurs twice or more never
            // claims it. With the default ".,", "1.234,5" splits at the comma.
            for (int i = 0; i < separators.Length; i++)
            {
                if (source.ToCharArray().Count(c => c == separators[i]) == 1)
                    separatorPos = source.IndexOf(separators[i]);
            }
            // Without a separator that occurs once, the whole string goes to ToUInt64. In
            // "1,234,567" the repeated commas stay in the text, ToUInt64 rejects them, and the
            // result is null.
            string before = source;
            string after = "";
            if (separatorPos != -1)
            {
                before = source.Substring(0, separatorPos).Filter(separators.ToCharArray());
                after = source.Substring(separatorPos + 1).Filter(separators.ToCharArray());
            }

            if (after.Length == 0 && before.Length == 0)
                return null;

            // A non-empty side that fails to parse makes the whole result null, while an empty
            // side counts as zero, so forms such as "12." and ".5" are allowed.
            ulong? beforeSection = before.ToUInt64();
            if (!beforeSection.HasValue && before.Length != 0)
                return null;
            ulong? afterSection = after.ToUInt64();
            if (!afterSection.HasValue && after.Length != 0)
                return null;

            decimal value = 0;
            if (before.Length > 0 && beforeSection.HasValue)
                value += beforeSection.Value;
            // The fraction is the after part divided by 10 raised to its length, so leading zeros
            // count: with after "05" the value is 5 / 100 = 0.05, and with after "5" it is 5 / 10.
            if (after.Length > 0 && afterSection.HasValue)
                value += (decimal) (afterSection.Value / Math.Pow(10, after.Length));

            if (isNegative)
                value = -value;
            return value;
        }

        public static float? ToFloat(this string source, string separators = ",.")
        {
            double? result = source.ToDouble(separators);
            if (!result.HasValue)
                return null;
            return (float) result.Value;
        }

        public static float? ToFloat(this string source, string separators, float? value)
            => source.ToFloat(separators) ?? value;

        public static float ToFloat(this string source, string separators, float value)
            => source.ToFloat(separators) ?? value;

        public static double? ToDouble(this string source, string separators, double? value)
            => source.ToDouble(separators) ?? value;

        public static double ToDouble(this string source, string separators, double value)
            => source.ToDouble(separators) ?? value;

        /// <summary>
        /// Uses the same sign, separator and section rules as ToDecimal, with the fraction added in
        /// double arithmetic.
        /// </summary>
        public static double? ToDouble(this string source, string separators = ".,")
        {
            if (source == null || source.Length == 0)
                return null;

            bool isNegative = false;
            {
                int pos = source.IndexOfAny(new char[] { '-', '+' });
                if (pos != -1)
                {
                    isNegative = source[pos] == '-';
                    source = source.Remove(pos, 1);
                }
            }
            if (source.Length == 0)
                return null;

            int separatorPos = -1;
            for (int i = 0; i < separators.Length; i++)
            {
                if (source.ToCharArray().Count(c => c == separators[i]) == 1)
                    separatorPos = source.IndexOf(separators[i]);
            }
            string before = source;
            string after = "";
            if (separatorPos != -1)
            {
                before = source.Substring(0, separatorPos).Filter(separators.ToCharArray());
                after = source.Substring(separatorPos + 1).Filter(separators.ToCharArray());
            }

            if (after.Length == 0 && before.Length == 0)
                return null;

            ulong? beforeSection = before.ToUInt64();
            if (!beforeSection.HasValue && before.Length != 0)
                return null;
            ulong? afterSection = after.ToUInt64();
            if (!afterSection.HasValue && after.Length != 0)
                return null;

            double value = 0;
            if (before.Length > 0 && beforeSection.HasValue)
                value += beforeSection.Value;
            if (after.Length > 0 && afterSection.HasValue)
                value += (afterSection.Value / Math.Pow(10, after.Length));

            if (isNegative)
                value = -value;
            return value;
        }

        public static TEnum? ToEnum<TEnum>(this string source, bool ignoreCase = false) where TEnum : struct
        {
            // Attribute strings are checked before member names, so an attribute value takes
            // precedence over a member whose name is the same text.
            foreach (FieldInfo fi in typeof(TEnum).GetFields())
            {
                EnumStringAttribute attribute = fi.GetCustomAttribute<EnumStringAttribute>();
                if (attribute == null)
                    continue;

                // Exact equality always counts. IsLike is consulted only when the caller or the
                // attribute asks to ignore case.
                if (attribute.StringValues.Any(s => s == source || ((ignoreCase || attribute.IgnoreCase) && s.IsLike(source))))
                    return (TEnum) fi.GetValue(null);
            }

            // If no attribute string matches, Enum.TryParse accepts member names and numeric
            // strings, including numbers that no member defines.
            if (Enum.TryParse(source, ignoreCase, out TEnum result))
                return result;

            return null;
        }

        public static T? ToEnum<T>(this string source, bool ignoreCase, T? @default) where T : struct
            => source.ToEnum<T>(ignoreCase) ?? @default;

        public static T ToEnum<T>(this string source, bool ignoreCase, T @default) where T : struct
            => source.ToEnum<T>(ignoreCase) ?? @default;

        public static bool? ToBoolean(this string source, bool? @default)
            => source.ToBoolean() ?? @default;

        public static bool ToBoolean(this string source, bool @default)
            => source.ToBoolean() ?? @default;

        /// <summary>
        /// The input is lowercased and trimmed before matching, so " YES " gives true. A null
        /// source reaches the default case, and any word outside the two lists, including the empty
        /// string, gives null.
        /// </summary>
        public static bool? ToBoolean(this string source)
        {
            switch (source?.ToLower()?.Trim())
            {
                case "true":
                case "waar":
                case "goed":
                case "yes":
                case "aan":
                case "on":
                case "ja":
                case "1":
                    return true;
                case "fout":
                case "off":
                case "nee":
                case "uit":
                case "no":
                case "false":
                case "onwaar":
                case "0":
                    return false;
                default:
                    return null;
            }
        }

        public static DateTime? ToDateTime(this string? source, string? format, DateTime? @default)
            => source.ToDateTime(format) ?? @default;
        
        public static DateTime ToDateTime(this string? source, string? format, DateTime @default)
            => source.ToDateTime(format) ?? @default;

        public static DateTime? ToDateTime(this string? source, string? format = null)
        {
            // Without a format, DateTime.TryParse uses the current culture. A null or unparsable
            // source gives null.
            if (format == null)
            {
                if (DateTime.TryParse(source, out DateTime result))
                    return result;
                return null;
            }

            // The "O" and "R" format letters, in either case, add RoundtripKind so that a 'Z' or
            // an offset in the text sets the resulting Kind. The null provider means the current
            // culture.
            DateTimeStyles styles = format?.ToUpper() == "O" || format?.ToUpper() == "R" ? DateTimeStyles.RoundtripKind : default(DateTimeStyles);
            if (DateTime.TryParseExact(source, format, null, styles, out DateTime exactResult))
                return exactResult;
            return null;
        }
        
        public static DateTimeOffset ToDateTimeOffset(this string? source, string? format, DateTimeOffset @default)
            => source.ToDateTimeOffset(format) ?? @default;
        
        public static DateTimeOffset? ToDateTimeOffset(this string? source, string? format, DateTimeOffset? @default)
            => source.ToDateTimeOffset(format) ?? @default;

        public static DateTimeOffset? ToDateTimeOffset(this string? source, string? format = null)
        {
            if (format == null)
            {
                // The parsed DateTime is converted implicitly: a Utc value gets a zero offset and
                // any other Kind gets the local offset.
                if (DateTime.TryParse(source, out DateTime result))
                    return (DateTimeOffset) result;
                return null;
            }

            DateTimeStyles styles = (format?.ToUpper() == "O" || format?.ToUpper() == "R") ? DateTimeStyles.RoundtripKind : default(DateTimeStyles);
            // Unlike ToDateTime, the exact parse here uses the invariant culture.
            if (DateTimeOffset.TryParseExact(source, format, System.Globalization.CultureInfo.InvariantCulture, styles, out DateTimeOffset exactResult))
                return exactResult;
            return null;
        }

        public static TimeSpan ToTimeSpan(this string source, TimeSpan @default)
            => source.ToTimeSpan() ?? @default;

        public static TimeSpan? ToTimeSpan(this string? source, TimeSpan? @default)
            => source.ToTimeSpan() ?? @default;

        /// <summary>
        /// The forms are tried in a fixed order, and the first one that applies decides the result
        /// without falling back to later forms.
        /// </summary>
        public static TimeSpan? ToTimeSpan(this string? source)
        {
            if (source == null)
                return null;

            // "Infinite" maps to Timeout.InfiniteTimeSpan, which is minus one millisecond.
            if (source.IsLike("Infinite"))
                return Timeout.InfiniteTimeSpan;

            // Any string that starts with "P" goes to Iso8601DurationConverter, and if that fails
            // the result is null.
            if (source.StartsWith("P"))
                if (Platform.Converters.Iso8601DurationConverter.TryParse(source, out TimeSpan duration))
                    return duration;
                else
                    return null;

            // Any colon sends the whole string to TimeSpan.TryParse, so "1:30" is one hour thirty
            // minutes and "1:30d" gives null rather than being read as days.
            if (source.Split(':').Length > 1)
            {
                if (!TimeSpan.TryParse(source, out TimeSpan timeSpan))
                    return null;
                return timeSpan;
            }

            if (source.EndsWith("d"))
            {
                double? days = source.Substring(0,source.Length-1).ToDouble();
                if (!days.HasValue)
                    return null;
                return TimeSpan.FromDays(days.Value);
            }

            if (source.EndsWith("h") || source.EndsWith("u"))
            {
                double? hours = source.Substring(0, source.Length - 1).ToDouble();
                if (!hours.HasValue)
                    return null;
                return TimeSpan.FromHours(hours.Value);
            }

            if (source.EndsWith("m"))
            {
                double? minutes = source.Substring(0,source.Length-1).ToDouble();
                if (!minutes.HasValue)
                    return null;
                return TimeSpan.FromMinutes(minutes.Value);
            }

            if (source.EndsWith("s"))
            {
                double? seconds = source.Substring(0, source.Length - 1).ToDouble();
                if (!seconds.HasValue)
                    return null;
                return TimeSpan.FromSeconds(seconds.Value);
            }

            // A bare integer is read as milliseconds under the invariant culture, so "1500" is 1.5
            // seconds. A bare decimal such as "1.5" matches none of the forms and gives null.
            if (long.TryParse(source, NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long value))
                return TimeSpan.FromMilliseconds(value);

            return null;
        }

        /// <summary>
        /// Encodes in base 36 into exactly length symbols, or as many as needed when length is -1.
        /// Padding and truncation follow RadixEncode.
        /// </summary>
        public static string ToAlphaDecimal(this long value, int length)
            => ((decimal) value).RadixEncode(length, _AplhaDecimal);

        public static string ToAlphaDecimal(this int value, int length)
            => ((decimal) value).RadixEncode(length, _AplhaDecimal);

        /// <summary>
        /// Decoding is case-sensitive, so a lowercase letter ends decoding early and the digits
        /// before it form the result.
        /// </summary>
        public static decimal? FromAlphaDecimal(this string value)
            => value.RadixDecode(_AplhaDecimal);

        /// <summary>
        /// Text produced here must be read back with FromSafeAlphaDecimal. The two alphabets give
        /// different digit values after 'H', so decoding with the other alphabet yields a different
        /// number.
        /// </summary>
        public static string ToSafeAlphaDecimal(this long value, int length)
            => ((decimal) value).RadixEncode(length, _SafeAplhaDecimal);

        public static decimal? FromSafeAlphaDecimal(this string value)
            => value.RadixDecode(_SafeAplhaDecimal);

        /// <summary>
        /// Reads eight bytes with the most significant byte first. Each byte is widened to long
        /// before shifting so that bits above 31 are kept.
        /// </summary>
        public static long ReadNetworkInt64(this byte[] data, int offset) => 0
            | ((long) data[offset] << 56)
            | ((long) data[offset + 1] << 48)
            | ((long) data[offset + 2] << 40)
            | ((long) data[offset + 3] << 32)
            | ((long) data[offset + 4] << 24)
            | ((long) data[offset + 5] << 16)
            | ((long) data[offset + 6] << 8)
            | ((long) data[offset + 7] << 0);

        /// <summary>
        /// data[offset] &lt;&lt; 24 is done in int arithmetic, so a first byte of 0x80 or more
        /// gives a negative result directly.
        /// </summary>
        public static int ReadNetworkInt32(this byte[] data, int offset) => 0
            | data[offset] << 24
            | data[offset + 1] << 16
            | data[offset + 2] << 8
            | data[offset + 3];

        /// <summary>
        /// Places the three bytes in the top 24 bits and then shifts right arithmetically by 8,
        /// which copies the sign bit down: FF FF FE gives 0xFFFFFE00 &gt;&gt; 8 = -2.
        /// </summary>
        public static int ReadNetworkInt24(this byte[] data, int offset) => (0
            | data[offset] << 24
            | data[offset + 1] << 16
            | data[offset + 2] << 8) >> 8;

        /// <summary>
        /// The combined int is cast to short, so FF FE gives 65534 and then -2 in an unchecked
        /// context.
        /// </summary>
        public static short ReadNetworkInt16(this byte[] data, int offset) => (short) (0
            | data[offset] << 8
            | data[offset + 1]);

        public static ulong ReadNetworkUInt64(this byte[] data, int offset) => 0u
            | (ulong) data[offset] << 56
            | (ulong) data[offset + 1] << 48
            | (ulong) data[offset + 2] << 40
            | (ulong) data[offset + 3] << 32
            | (ulong) data[offset + 4] << 24
            | (ulong) data[offset + 5] << 16
            | (ulong) data[offset + 6] << 8
            | data[offset + 7];

        public static uint ReadNetworkUInt32(this byte[] data, int offset) => 0u
            | (uint) data[offset] << 24
            | (uint) data[offset + 1] << 16
            | (uint) data[offset + 2] << 8
            | data[offset + 3];

        /// <summary>
        /// Unlike ReadNetworkInt24, there is no sign extension: FF FF FE gives 16777214.
        /// </summary>
        public static int ReadNetworkUInt24(this byte[] data, int offset) => 0
            | data[offset] << 16
            | data[offset + 1] << 8
            | data[offset + 2];

        public static ushort ReadNetworkUInt16(this byte[] data, int offset) => (ushort) (0
            | data[offset] << 8
            | data[offset + 1]);

        /// <summary>
        /// Reads count bytes with the most significant byte first and moves offset past them, so
        /// consecutive calls step through a buffer. The bytes 01 02 with a count of 2 give 258. A
        /// count of 0 gives 0 and leaves offset unchanged.
        /// </summary>
        public static ulong ReadNetworkValue(this byte[] data, ref int offset, int count)
        {
            ulong result = 0;
            for (int i = 0; i < count; i++)
            {
                result *= 0x100;
                result += data[offset++];
            }
            return result;
        }

        /// <summary>
        /// Writes the most significant byte first, mirroring ReadNetworkInt64.
        /// </summary>
        public static void WriteNetworkInt64(this byte[] data, int offset, long value)
        {
            data[offset] = (byte) ((value >> 56) & 0xFF);
            data[offset + 1] = (byte) ((value >> 48) & 0xFF);
            data[offset + 2] = (byte) ((value >> 40) & 0xFF);
            data[offset + 3] = (byte) ((value >> 32) & 0xFF);
            data[offset + 4] = (byte) ((value >> 24) & 0xFF);
            data[offset + 5] = (byte) ((value >> 16) & 0xFF);
            data[offset + 6] = (byte) ((value >> 8) & 0xFF);
            data[offset + 7] = (byte) ((value >> 0) & 0xFF);
        }

        public static void WriteNetworkInt32(this byte[] data, int offset, int value)
        {
            data[offset] = (byte) ((value >> 24) & 0xFF);
            data[offset + 1] = (byte) ((value >> 16) & 0xFF);
            data[offset + 2] = (byte) ((value >> 8) & 0xFF);
            data[offset + 3] = (byte) ((value >> 0) & 0xFF);
        }

        /// <summary>
        /// Only the low 24 bits of value are written; higher bits are dropped.
        /// </summary>
        public static void WriteNetworkInt24(this byte[] data, int offset, int value)
        {
            data[offset] = (byte) ((value >> 16) & 0xFF);
            data[offset + 1] = (byte) ((value >> 8) & 0xFF);
            data[offset + 2] = (byte) ((value >> 0) & 0xFF);
        }

        /// <summary>
        /// Only the low 16 bits of value are written.
        /// </summary>
        public static void WriteNetworkInt16(this byte[] data, int offset, int value)
        {
            data[offset] = (byte) ((value >> 8) & 0xFF);
            data[offset + 1] = (byte) ((value >> 0) & 0xFF);
        }

        public static void WriteNetworkUInt64(this byte[] data, int offset, ulong value)
        {
            data[offset] = (byte) ((value >> 56) & 0xFF);
            data[offset + 1] = (byte) ((value >> 48) & 0xFF);
            data[offset + 2] = (byte) ((value >> 40) & 0xFF);
            data[offset + 3] = (byte) ((value >> 32) & 0xFF);
            data[offset + 4] = (byte) ((value >> 24) & 0xFF);
            data[offset + 5] = (byte) ((value >> 16) & 0xFF);
            data[offset + 6] = (byte) ((value >> 8) & 0xFF);
            data[offset + 7] = (byte) ((value >> 0) & 0xFF);
        }

        /// <summary>
        /// Takes a long and writes its low 32 bits, so every uint value fits.
        /// </summary>
        public static void WriteNetworkUInt32(this byte[] data, int offset, long value)
        {
            data[offset] = (byte) ((value >> 24) & 0xFF);
            data[offset + 1] = (byte) ((value >> 16) & 0xFF);
            data[offset + 2] = (byte) ((value >> 8) & 0xFF);
            data[offset + 3] = (byte) ((value >> 0) & 0xFF);
        }

        public static void WriteNetworkUInt24(this byte[] data, int offset, int value)
        {
            data[offset] = (byte) ((value >> 16) & 0xFF);
            data[offset + 1] = (byte) ((value >> 8) & 0xFF);
            data[offset + 2] = (byte) ((value >> 0) & 0xFF);
        }

        public static void WriteNetworkUInt16(this byte[] data, int offset, int value)
        {
            data[offset] = (byte) ((value >> 8) & 0xFF);
            data[offset + 1] = (byte) ((value >> 0) & 0xFF);
        }

        /// <summary>
        /// Returns the shortest big-endian byte array that holds value, padded with leading zero
        /// bytes up to at least minbytes. Value 0x1234 with minbytes 1 gives 12 34, and with
        /// minbytes 3 gives 00 12 34. Value 0 with minbytes 0 gives an empty array.
        /// </summary>
        public static byte[] WriteNetworkValue(ulong value, int minbytes)
        {
            int returnArryIndex = 0;
            byte[] returnValue = new byte[8];

            // The loop continues while value still has bits left or padding is still owed.
            while (value > 0 | minbytes > 0)
            {
                returnValue[returnArryIndex++] = (byte) (value % 0x100); // the output is filled in order LSB to MSB
                value /= 0x100;
                minbytes--;
            }
            //resize the output to the numbers of filled bytes
            Array.Resize(ref returnValue, returnArryIndex);
            //reverse the order to MSB to LSB as it should be.
            Array.Reverse(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Decodes at most length bytes starting at offset and stops before the first zero byte. If
        /// no zero byte appears, all length bytes are decoded. ASCII decoding turns bytes above
        /// 0x7F into '?'.
        /// </summary>
        public static string GetNullTerminatedAsciiString(this byte[] data, int offset, int length)
        {
            int index;
            for (index = 0; index < length; index++)
                if (data[offset + index] == 0)
                    break;
            return Encoding.ASCII.GetString(data, offset, index);
        }

        /// <summary>
        /// Copies at most length encoded bytes and then always writes a zero to the last byte of
        /// the field. A value of length characters or more therefore keeps only its first length -
        /// 1 characters.
        /// </summary>
        public static void SetNullTerminatedAsciiString(this byte[] data, int offset, int length, string value)
        {
            byte[] buf = Encoding.ASCII.GetBytes(value);

            //safety stuff, prevent buffer overrun
            Array.Copy(buf, 0, data, offset, Math.Min(length, buf.Length));
            data[offset + length - 1] = 0; //null terminate string
        }

        /// <summary>
        /// A single prefix byte gives the byte count, so a string holds at most 255 encoded bytes.
        /// On return, offset points just past the string.
        /// </summary>
        public static string ReadLengthString(byte[] data, ref int offset, Encoding encoding)
        {
            int length = data[offset++];
            string result = encoding.GetString(data, offset, length);
            offset += length;
            return result;
        }

        /// <summary>
        /// A null value writes nothing, not even a prefix, and leaves offset unchanged. The prefix
        /// counts encoded bytes, not characters, matching what ReadLengthString expects.
        /// </summary>
        public static void WriteLengthString(byte[] data, ref int offset, string value, Encoding encoding)
        {
            if (value == null)
                return;
            byte[] buf = encoding.GetBytes(value);
            data[offset++] = (byte) buf.Length;
            Array.Copy(buf, 0, data, offset, buf.Length);
            offset += buf.Length;
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte with no separators, so bytes 0x0A and 0xFF give
        /// "0AFF". offset is a by-value parameter, so advancing it here does not change the
        /// caller's variable.
        /// </summary>
        public static string ToStringHex(this byte[] source, int offset, int count)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < count; i++)
            {
                sb.AppendFormat("{0:X02}", source[offset]);
                offset++;
            }

            return sb.ToString();
        }

        public static string ToStringHex(this byte[] source)
            => source.ToStringHex(0, source.Length);

        /// <summary>
        /// Reads two characters per byte. ToByte upper-cases them, so "0aff" works, and a pair that
        /// is not hex becomes 0 through GetValueOrDefault. An odd-length string makes the last
        /// Substring call throw.
        /// </summary>
        public static byte[] ToByteArrayHex(this string source)
        {
            byte[] data = new byte[source.Length / 2];
            for (int i = 0; i < source.Length; i += 2)
                data[i / 2] = source.Substring(i, 2).ToByte(16).GetValueOrDefault();

            return data;
        }

        /// <summary>
        /// Convert a DateTime to a NTP 32 bit Timestamp.
        /// </summary>
        /// <param name="value">DateTime to convert.</param>
        /// <returns>Value of value as NTP 32 bit.</returns>
        public static UInt32 DateTimeToNTP32(DateTime value)
        {
            // ToUniversalTime treats an Unspecified value as local time. DateTime subtraction
            // ignores Kind, so the 1900 epoch acts as a UTC instant.
            TimeSpan span = value.ToUniversalTime() - new DateTime(1900, 1, 1, 0, 0, 0);

            // The cast truncates to whole seconds, and the remainder becomes the fraction below.
            UInt32 seconds = (UInt32) span.TotalSeconds;
            // The fraction is scaled by 65535. Example: 0.5 s gives 32767 in the low 16 bits, with
            // the low 16 bits of the whole seconds in the high 16 bits.
            UInt16 segments = (UInt16) ((span.TotalSeconds - seconds) * UInt16.MaxValue);

            return (seconds << 16) | segments;
        }


        /// <summary>
        /// Convert a DateTimeOffset to a NTP 32 bit Timestamp.
        /// </summary>
        /// <param name="value">DateTimeOffset to convert.</param>
        /// <returns>Value of value as NTP 32 bit.</returns>
        public static UInt32 ToNTP32(this DateTimeOffset value)
        {
            // Gives the same layout as DateTimeToNTP32, measured with GetDurationSince from the
            // 1900 epoch at zero offset.
            TimeSpan span = value.GetDurationSince(new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero));

            UInt32 seconds = (UInt32) span.TotalSeconds;
            UInt16 segments = (UInt16) ((span.TotalSeconds - seconds) * UInt16.MaxValue);

            return (seconds << 16) | segments;
        }

        /// <summary>
        /// Convert a DateTime to a NTP 64 bit Timestamp.
        /// </summary>
        /// <param name="value">DateTime to convert.</param>
        /// <returns>Value of value as NTP 64 bit.</returns>
        public static UInt64 DateTimeToNTP64(DateTime value)
        {
            TimeSpan span = value.ToUniversalTime() - new DateTime(1900, 1, 1, 0, 0, 0);

            UInt32 seconds = (UInt32) span.TotalSeconds;
            // The fraction is scaled by UInt32.MaxValue: 0.25 s gives 1073741823.75, which
            // truncates to 1073741823. The whole seconds occupy the high 32 bits of the result.
            UInt32 segments = (UInt32) ((span.TotalSeconds - seconds) * UInt32.MaxValue);

            return ((UInt64) seconds << 32) | segments;
        }


        /// <summary>
        /// Convert a DateTimeOffset to a NTP 64 bit Timestamp.
        /// </summary>
        /// <param name="value">DateTimeOffset to convert.</param>
        /// <returns>Value of value as NTP 64 bit.</returns>
        public static UInt64 ToNTP64(DateTimeOffset value)
        {
            // Gives the same layout as DateTimeToNTP64 but starts from a DateTimeOffset. Unlike
            // ToNTP32, it is not an extension method.
            TimeSpan span = value.GetDurationSince(new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero));

            UInt32 seconds = (UInt32) span.TotalSeconds;
            UInt32 segments = (UInt32) ((span.TotalSeconds - seconds) * UInt32.MaxValue);

            return ((UInt64) seconds << 32) | segments;
        }

        public static ulong? PhysicalAddressToLong(string address, ulong? @default)
            => PhysicalAddressToLong(address) ?? @default;

        public static ulong PhysicalAddressToLong(string address, ulong @default)
            => PhysicalAddressToLong(address) ?? @default;

        /// <summary>
        /// Removes ':', '-' and '.' and parses what remains as one base-16 number through ToUInt64,
        /// which upper-cases it. A null or empty input, or any non-hex character, gives null.
        /// Twelve hex digits fill 48 bits, and up to sixteen fit.
        /// </summary>
        public static ulong? PhysicalAddressToLong(string address)
        {
            if (address == null)
                return null;
            address = address.Replace(":", "").Replace("-", "").Replace(".", "");
            return address.ToUInt64(16);
        }

        public static string LongToPhysicalAddress(ulong address)
        {
            // Masks value to its low 48 bits and pads it to twelve uppercase hex digits, so small
            // values get leading zeros. The six two-digit pairs are then joined with colons.
            var result = string.Format("{0:X012}", address & 0xFFFFFFFFFFFF);
            return result.Substring(0, 2) + ":" +
                   result.Substring(2, 2) + ":" +
                   result.Substring(4, 2) + ":" +
                   result.Substring(6, 2) + ":" +
                   result.Substring(8, 2) + ":" +
                   result.Substring(10, 2);
        }
    }
}
