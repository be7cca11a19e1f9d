/*
 * Tests the platform's text converters: ISO 8601 durations to and from TimeSpan, a
 * System.Text.Json converter for them, EDM simple values, quoted-printable and Base64 bytes, and
 * MIME encoded words. Each test feeds known text or values and asserts the result and, where
 * possible, the way back.
 */
using System.Text;
using System.Text.Json;
using Platform.Converters;

namespace Platform.Tests;

public class ConverterTests
{
    /// <summary>
    /// Worked seconds: P1DT2H3M4.5S is 86,400 + 7,200 + 180 + 4.5 = 93,784.5. A year counts as 365
    /// days and a month as 30. A comma may stand for the decimal point, and a leading minus
    /// negates.
    /// </summary>
    [Theory]
    [InlineData("P1DT2H3M4.5S", 93_784.5)]
    [InlineData("P1Y2M", (365 + 60) * 86_400.0)]
    [InlineData("P1W", 7 * 86_400.0)]
    [InlineData("PT1M", 60.0)]
    [InlineData("P1M", 30 * 86_400.0)]
    [InlineData("PT0,5S", 0.5)]
    [InlineData("-P1DT2H", -26 * 3_600.0)]
    public void Iso8601_durations_parse(string text, double seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), Iso8601DurationConverter.Parse(text));
    }

    /// <summary>
    /// Rejects a number without a unit, days after T, hours before T, a missing P, and P with
    /// nothing after it. TryParse returns false where Parse throws FormatException.
    /// </summary>
    [Theory]
    [InlineData("P5")]
    [InlineData("PT1D")]
    [InlineData("P1H")]
    [InlineData("1D")]
    [InlineData("P")]
    public void Iso8601_durations_reject_bad_text(string text)
    {
        Assert.False(Iso8601DurationConverter.TryParse(text, out _));
        Assert.Throws<FormatException>(() => Iso8601DurationConverter.Parse(text));
    }

    /// <summary>
    /// Days are the largest unit written, so 400 days stays P400D. Zero is written P0D, and each
    /// text must parse back to the same value.
    /// </summary>
    [Theory]
    [InlineData(0.0, "P0D")]
    [InlineData(90.5, "PT1M30.5S")]
    [InlineData(400 * 86_400.0, "P400D")]
    [InlineData(86_400 + 3_600.0, "P1DT1H")]
    [InlineData(-3_600.0, "-PT1H")]
    public void Iso8601_durations_format_and_round_trip(double seconds, string text)
    {
        var value = TimeSpan.FromSeconds(seconds);
        Assert.Equal(text, Iso8601DurationConverter.Format(value));
        Assert.Equal(value, Iso8601DurationConverter.Parse(text));
    }

    /// <summary>
    /// Writes an ISO duration string, reads both ISO text and the hh:mm:ss form, and rejects a JSON
    /// number.
    /// </summary>
    [Fact]
    public void Json_timespans_are_iso_durations()
    {
        var options = new JsonSerializerOptions { Converters = { new JsonIso8601DurationTimeSpanConverter() } };
        Assert.Equal("\"PT1H30M\"", JsonSerializer.Serialize(TimeSpan.FromMinutes(90), options));
        Assert.Equal(TimeSpan.FromMinutes(90), JsonSerializer.Deserialize<TimeSpan>("\"PT1H30M\"", options));
        Assert.Equal(TimeSpan.FromMinutes(90), JsonSerializer.Deserialize<TimeSpan>("\"01:30:00\"", options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<TimeSpan>("5", options));
    }

    /// <summary>
    /// Each value is paired with its EDM text: infinities as INF and -INF, times without trailing
    /// zeros, DateTimeOffset with seven fraction digits and its offset, TimeSpan as a duration,
    /// bytes as Base64 and enums by name.
    /// </summary>
    public static TheoryData<object, string> EdmValues => new()
    {
        { true, "true" },
        { (byte)7, "7" },
        { -5L, "-5" },
        { 1.5m, "1.5" },
        { 2.25, "2.25" },
        { double.PositiveInfinity, "INF" },
        { float.NegativeInfinity, "-INF" },
        { new DateOnly(2020, 1, 31), "2020-01-31" },
        { new TimeOnly(10, 5, 0, 500), "10:05:00.5" },
        { new DateTimeOffset(2020, 1, 31, 10, 0, 0, TimeSpan.FromHours(2)), "2020-01-31T10:00:00.0000000+02:00" },
        { TimeSpan.FromHours(1), "PT1H" },
        { new byte[] { 1, 2, 3 }, "AQID" },
        { Guid.Empty, "00000000-0000-0000-0000-000000000000" },
        { DayOfWeek.Monday, "Monday" },
    };

    [Theory]
    [MemberData(nameof(EdmValues))]
    public void Edm_values_format_and_parse_back(object value, string text)
    {
        Assert.True(EdmSimpleDataTypeConverter.CanConvert(value.GetType()));
        Assert.Equal(text, EdmSimpleDataTypeConverter.Format(value));
        Assert.True(EdmSimpleDataTypeConverter.TryParse(text, value.GetType(), out var parsed));
        Assert.Equal(value, parsed);
    }

    /// <summary>
    /// Nullable types are accepted, and null text parses to null. Failures, including a lower-case
    /// enum name, return false instead of throwing. Format gives null for null and throws
    /// ApplicationException for an unsupported type.
    /// </summary>
    [Fact]
    public void Edm_rules_for_nullables_and_failures()
    {
        Assert.True(EdmSimpleDataTypeConverter.CanConvert(typeof(int?)));
        Assert.False(EdmSimpleDataTypeConverter.CanConvert(typeof(object)));
        Assert.True(EdmSimpleDataTypeConverter.TryParse("12", typeof(int?), out var value) && (int)value == 12);
        Assert.True(EdmSimpleDataTypeConverter.TryParse(null!, typeof(int), out value) && value == null);
        Assert.False(EdmSimpleDataTypeConverter.TryParse("1,5", typeof(int), out _));
        Assert.False(EdmSimpleDataTypeConverter.TryParse("monday", typeof(DayOfWeek), out _));
        Assert.False(EdmSimpleDataTypeConverter.TryParse("31-01-2020", typeof(DateOnly), out _));
        Assert.False(EdmSimpleDataTypeConverter.TryParse("!!", typeof(byte[]), out _));
        Assert.False(EdmSimpleDataTypeConverter.TryParse("x", typeof(object), out _));
        Assert.Null(EdmSimpleDataTypeConverter.Format(null!));
        Assert.Throws<ApplicationException>(() => EdmSimpleDataTypeConverter.Format(new object()));
    }

    [Fact]
    public void Quoted_printable_decodes_and_encodes()
    {
        // An equals sign followed by CRLF is a soft break and is dropped on decode. A trailing
        // space is written as is, followed by a soft break, and a literal CRLF passes through.
        Assert.Equal("a=bc", Encoding.ASCII.GetString(QuotedPrintableConverter.Decode("a=3Db=\r\nc")));
        Assert.Equal("a=3Db", QuotedPrintableConverter.Encode(Encoding.ASCII.GetBytes("a=b")));
        Assert.Equal("caf=C3=A9 =\r\n", QuotedPrintableConverter.Encode(Encoding.UTF8.GetBytes("café ")));
        Assert.Equal("a\r\nb", QuotedPrintableConverter.Encode(Encoding.ASCII.GetBytes("a\r\nb")));
        Assert.Equal(new byte[] { 1, 2 }, Base64Converter.Decode(Base64Converter.Encode(new byte[] { 1, 2 })));

        // Two hundred characters force soft breaks, and every encoded line must stay within 76
        // characters.
        var text = new string('x', 200);
        var encoded = QuotedPrintableConverter.Encode(Encoding.ASCII.GetBytes(text));
        Assert.All(encoded.Split("\r\n"), line => Assert.True(line.Length <= 76));
        Assert.Equal(text, Encoding.ASCII.GetString(QuotedPrintableConverter.Decode(encoded)));
    }

    [Fact]
    public void Mime_encoded_words_decode_and_encode()
    {
        // Decoding accepts Q and B in either case, with plain text around the word. Encode leaves
        // plain ASCII alone, uses Q by default and B when asked, escapes ? and _, and writes
        // spaces as _.
        Assert.Equal("Grüße Welt", MimeEncodedWordConverter.Decode("=?utf-8?Q?Gr=C3=BC=C3=9Fe_Welt?="));
        Assert.Equal("Re: Grüße!", MimeEncodedWordConverter.Decode("Re: =?UTF-8?b?R3LDvMOfZQ==?=!"));
        Assert.Equal("=?utf-8?Q?Gr=C3=BC=C3=9Fe_Welt?=", MimeEncodedWordConverter.Encode("Grüße Welt"));
        Assert.Equal("=?utf-8?B?R3LDvMOfZQ==?=", MimeEncodedWordConverter.Encode("Grüße", true));
        Assert.Equal("plain text", MimeEncodedWordConverter.Encode("plain text"));
        Assert.Equal("=?utf-8?Q?a=3Fb=5Fc_=C3=A9?=", MimeEncodedWordConverter.Encode("a?b_c é"));
        Assert.Equal("a?b_c é", MimeEncodedWordConverter.Decode("=?utf-8?Q?a=3Fb=5Fc_=C3=A9?="));
    }
}
