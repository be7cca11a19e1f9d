/*
 * Checks the platform's conversion extensions case by case with literal inputs: text-to-number,
 * boolean and time parsers with their defaults and type limits, decimal separators, alpha-decimal
 * and radix encodings, big-endian byte helpers, hex and fixed-field strings, NTP and MAC address
 * numbers, and numeric clamps. Parsers given a default return it on bad text; those called without
 * one return null.
 */
using System.Text;
using Platform;

namespace Platform.Tests;

public class ConvertTests
{
    [Fact]
    public void Parsers_give_the_value_or_the_default()
    {
        // The first argument is the radix and the second the value returned when the text does not
        // parse, as "4x2" shows.
        Assert.Equal(42, "42".ToInt32(10, -1));
        Assert.Equal(-1, "4x2".ToInt32(10, -1));
        Assert.True("ja".ToBoolean(false));
        // The suffix s means seconds; "soon" holds no number, so the given default comes back.
        Assert.Equal(TimeSpan.FromSeconds(90), "90s".ToTimeSpan(TimeSpan.Zero));
        Assert.Equal(TimeSpan.FromSeconds(5), "soon".ToTimeSpan(TimeSpan.FromSeconds(5)));
        // A leap day parses under the exact format, while a thirtieth day of the same month is
        // rejected and gives the default.
        Assert.Equal(new DateTime(2024, 2, 29), "2024-02-29".ToDateTime("yyyy-MM-dd", DateTime.MinValue));
        Assert.Equal(DateTime.MinValue, "2024-02-30".ToDateTime("yyyy-MM-dd", DateTime.MinValue));
        // The round-trip format "O" keeps the +02:00 offset, which comes back as two hours.
        Assert.Equal(TimeSpan.FromHours(2), "2024-01-02T03:04:05.0000000+02:00".ToDateTimeOffset("O")!.Value.Offset);
    }

    [Fact]
    public void Integer_parsers_stop_at_the_type_limits()
    {
        // Each type is checked at its limits: the minimum and maximum parse, one past either gives
        // null, and a leading + is accepted.
        Assert.Equal((sbyte)-128, "-128".ToSByte());
        Assert.Null("-129".ToSByte());
        Assert.Equal((sbyte)127, "+127".ToSByte());
        Assert.Null("128".ToSByte());
        Assert.Null("32768".ToInt16());
        Assert.Equal(int.MinValue, "-2147483648".ToInt32());
        Assert.Null("2147483648".ToInt32());
        Assert.Equal(long.MaxValue, "9223372036854775807".ToInt64());
        Assert.Equal((byte)255, "255".ToByte());
        Assert.Null("256".ToByte());
        // Unsigned types reject a minus sign, and a lone sign is no number.
        Assert.Null("-1".ToByte());
        Assert.Null("65536".ToUInt16());
        Assert.Equal(uint.MaxValue, "4294967295".ToUInt32());
        Assert.Null("18446744073709551616".ToUInt64());
        Assert.Null("-".ToInt32());
        Assert.Equal(255, "ff".ToInt32(16));
        // In radix 36, Z is 35, so 1Z is 1 × 36 + 35 = 71.
        Assert.Equal(71, "1Z".ToInt32(36));
        // Dots act as group separators in integer text, so 1.000.000 reads as one million.
        Assert.Equal(1000000, "1.000.000".ToInt32());
    }

    [Fact]
    public void Text_of_only_group_separators_is_no_number()
    {
        // Text made only of a separator gives null, not zero.
        Assert.Null(".".ToInt32());
    }

    [Theory]
    [InlineData("1.234,5", 1234.5)]
    [InlineData("-12.25", -12.25)]
    [InlineData("2,5", 2.5)]
    [InlineData("7", 7)]
    public void Decimal_text_takes_the_single_separator_as_the_point(string text, double expected)
    {
        // With both separators present, as in 1.234,5, the later one is the decimal point and the
        // other groups thousands; in 2,5 and -12.25 the one separator is the point.
        Assert.Equal((decimal)expected, text.ToDecimal());
        Assert.Equal(expected, text.ToDouble());
    }

    [Theory]
    [InlineData("  YES ", true)]
    [InlineData("waar", true)]
    [InlineData("Aan", true)]
    [InlineData("1", true)]
    [InlineData("Uit", false)]
    [InlineData("onwaar", false)]
    [InlineData("0", false)]
    [InlineData("maybe", null)]
    [InlineData(null, null)]
    public void ToBoolean_reads_english_and_dutch_words(string? text, bool? expected)
    {
        // Matching ignores case and surrounding spaces and accepts English and Dutch words as well
        // as 1 and 0; unknown words and null give null rather than false.
        Assert.Equal(expected, text!.ToBoolean());
    }

    [Theory]
    [InlineData("PT1H30M", 90 * 60_000.0)]
    [InlineData("01:30", 90 * 60_000.0)]
    [InlineData("1.5d", 36 * 3_600_000.0)]
    [InlineData("2u", 2 * 3_600_000.0)]
    [InlineData("2h", 2 * 3_600_000.0)]
    [InlineData("10m", 10 * 60_000.0)]
    [InlineData("1,5s", 1_500.0)]
    [InlineData("250", 250.0)]
    public void ToTimeSpan_reads_every_form(string text, double milliseconds)
    {
        // Accepted forms: an ISO 8601 duration, hh:mm, a number with a d, u, h, m or s suffix (u
        // and h both mean hours), a comma as decimal point, and a bare number taken as
        // milliseconds; 1.5d is 36 hours.
        Assert.Equal(TimeSpan.FromMilliseconds(milliseconds), text.ToTimeSpan());
    }

    [Theory]
    [InlineData("P5")]
    [InlineData("xh")]
    [InlineData("25:99:99")]
    [InlineData("abc")]
    public void ToTimeSpan_rejects_bad_text(string text)
    {
        // Each gives null: a duration without a unit, a unit without a number, a clock time with
        // fields out of range, and a plain word.
        Assert.Null(text.ToTimeSpan());
    }

    [Fact]
    public void ToTimeSpan_reads_infinite_as_the_infinite_timeout()
    {
        // The word, trimmed, maps to Timeout.InfiniteTimeSpan, which is minus one millisecond,
        // rather than to null.
        Assert.Equal(Timeout.InfiniteTimeSpan, " infinite ".ToTimeSpan());
    }

    [Fact]
    public void Radix_and_alpha_decimal_round_trip()
    {
        // 35 is Z, padded with zeros to width 3; a width of -1 adds no padding, and zero still
        // yields one digit.
        Assert.Equal("00Z", 35.ToAlphaDecimal(3));
        Assert.Equal("0", 0.ToAlphaDecimal(-1));
        Assert.Equal(123456789m, 123456789L.ToAlphaDecimal(-1).FromAlphaDecimal());
        // The trailing ! is not counted, leaving 1Z, which is 71.
        Assert.Equal(71m, "1Z!".FromAlphaDecimal());
        // The safe alphabet leaves out I, O and S, so it has 33 digits: 32 is its last digit Z and
        // 33 rolls over to 10.
        Assert.Equal("Z", 32L.ToSafeAlphaDecimal(-1));
        Assert.Equal("10", 33L.ToSafeAlphaDecimal(-1));
        // Every seventh value below 5000 is checked for the left-out letters and for a round trip.
        for (long value = 0; value < 5000; value += 7)
        {
            var text = value.ToSafeAlphaDecimal(-1);
            Assert.DoesNotContain(text, c => c is 'I' or 'O' or 'S');
            Assert.Equal(value, text.FromSafeAlphaDecimal());
        }
        // 255 is FF in hex, padded to width 6.
        Assert.Equal("0000FF", 255m.RadixEncode(6, "0123456789ABCDEF"));
        Assert.Equal(255m, "FF".RadixDecode("0123456789ABCDEF"));
    }

    [Fact]
    public void Wire_helpers_write_and_read_big_endian()
    {
        var data = new byte[16];
        // Values are written most significant byte first: 0x01020304 becomes 1, 2, 3, 4.
        data.WriteNetworkInt32(0, 0x01020304);
        data.WriteNetworkUInt16(4, 0xFFFF);
        data.WriteNetworkInt64(8, -2);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFF }, data[..6]);
        Assert.Equal(0x01020304, data.ReadNetworkInt32(0));
        // The 24-bit read takes the first three bytes, 0x010203; 0xFFFF reads as -1 signed and
        // 65535 unsigned.
        Assert.Equal(0x010203, data.ReadNetworkInt24(0));
        Assert.Equal((short)-1, data.ReadNetworkInt16(4));
        Assert.Equal((ushort)65535, data.ReadNetworkUInt16(4));
        Assert.Equal(-2L, data.ReadNetworkInt64(8));
        var offset = 1;
        // Three bytes are read from offset 1 and the offset moves past them, to 4.
        Assert.Equal(0x020304UL, data.ReadNetworkValue(ref offset, 3));
        Assert.Equal(4, offset);
        // The value comes back in a new array of the given length, zero-filled on the left; length
        // zero gives an empty array.
        Assert.Equal(new byte[] { 0, 0, 0x12, 0x34 }, ConvertExtensions.WriteNetworkValue(0x1234, 4));
        Assert.Empty(ConvertExtensions.WriteNetworkValue(0, 0));
    }

    [Fact]
    public void Hex_and_string_fields_round_trip()
    {
        // Hex output is upper case, while lower-case input is accepted.
        Assert.Equal("0AFF", new byte[] { 0x0A, 0xFF }.ToStringHex());
        Assert.Equal(new byte[] { 0x0A, 0xFF }, "0aff".ToByteArrayHex());

        var data = new byte[8];
        // The field is 4 bytes wide and the read returns "abc", so the text was cut to leave room
        // for the terminating zero.
        data.SetNullTerminatedAsciiString(0, 4, "abcdef");
        Assert.Equal("abc", data.GetNullTerminatedAsciiString(0, 4));

        var offset = 0;
        // hé is three UTF-8 bytes and the offset ends at 4, so the length prefix takes one byte
        // here.
        ConvertExtensions.WriteLengthString(data, ref offset, "hé", Encoding.UTF8);
        Assert.Equal(4, offset);
        offset = 0;
        Assert.Equal("hé", ConvertExtensions.ReadLengthString(data, ref offset, Encoding.UTF8));
        Assert.Equal(4, offset);
    }

    [Fact]
    public void Ntp_and_mac_numbers()
    {
        // One and a half seconds after the NTP epoch: the 64-bit form holds 1 in its upper 32 bits
        // and 2147483647, just under half of 2^32, as fraction; the 32-bit form holds 1 in its
        // upper 16 bits and 32767.
        var time = new DateTime(1900, 1, 1, 0, 0, 1, DateTimeKind.Utc).AddMilliseconds(500);
        Assert.Equal((1UL << 32) | 2147483647UL, ConvertExtensions.DateTimeToNTP64(time));
        Assert.Equal((1U << 16) | 32767U, ConvertExtensions.DateTimeToNTP32(time));
        // A present-day time keeps the middle 32 bits of the 64-bit form.
        time = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(500);
        Assert.Equal((uint)(ConvertExtensions.DateTimeToNTP64(time) >> 16), ConvertExtensions.DateTimeToNTP32(time));
        // The DateTimeOffset overload yields the same 32-bit value as the DateTime one.
        Assert.Equal((uint)(ConvertExtensions.DateTimeToNTP64(time) >> 16), new DateTimeOffset(time).ToNTP32());
        // MAC text is read with dashes in mixed case or as dotted groups of four hex digits; the
        // reverse writes upper-case pairs joined by colons.
        Assert.Equal(0x001A2B3C4D5EUL, ConvertExtensions.PhysicalAddressToLong("00-1a-2B-3c-4D-5e"));
        Assert.Equal(0x001A2B3C4D5EUL, ConvertExtensions.PhysicalAddressToLong("001A.2B3C.4D5E"));
        Assert.Equal("0A:1B:2C:3D:4E:5F", ConvertExtensions.LongToPhysicalAddress(0x0A1B2C3D4E5F));
    }

    [Fact]
    public void Number_clamps()
    {
        // Limit clamps into the closed range from min to max for int, long, double and decimal
        // alike.
        Assert.Equal(10, 12.Limit(0, 10));
        Assert.Equal(0L, (-3L).Limit(0L, 10L));
        Assert.Equal(2.5, INumberExtensions.Limit(7.0, 1.0, 2.5));
        Assert.Equal(1.0, INumberExtensions.Limit(-7.0, 1.0, 2.5));
        Assert.Equal(5m, INumberExtensions.Limit(5m, 1m, 9m));
    }
}
