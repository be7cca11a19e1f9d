using System.Net.NetworkInformation;

namespace Platform;

/// <summary>
/// Provides extension methods for the various Net... classes, mostly around network interfaces and hardware
/// </summary>
public static class PhysicalAddressExtensions
{
    /// <summary>
    /// Six bytes of 255 form the all-ones hardware broadcast address.
    /// </summary>
    private static PhysicalAddress _Broadcast = new(new byte[] { 255, 255, 255, 255, 255, 255 });

    /// <summary>
    /// Returns a <see cref="PhysicalAddress"/> object that represents the network broadcast address
    /// </summary>
    public static PhysicalAddress Broadcast => _Broadcast;

    private static PhysicalAddress _None = new(new byte[6]);

    /// <summary>
    /// Returns a <see cref="PhysicalAddress"/> object that represents no mac address
    /// </summary>
    public static PhysicalAddress None => _None;

    /// <summary>
    /// Converts the address to string representation using the given format
    /// </summary>
    /// <param name="address">The address to format</param>
    /// <param name="format">A string representing the desired output for x = lower case hex, X = upper case hex</param>
    /// <param name="provider">A specifically format provider</param>
    /// <returns>A string formatted based on the format and provider given</returns>
    /// <exception cref="ArgumentException">Thrown if the format is invalid</exception>
    public static string? ToString(this PhysicalAddress address, string? format, IFormatProvider? provider)
    {
        if (address == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(format))
        {
            return address.ToString();
        }

        // When a provider is given, its custom formatter does all the work, and a provider with no
        // ICustomFormatter falls back to the built-in formatting below.
        var fmt = provider?.GetFormat(typeof(ICustomFormatter)) as ICustomFormatter;
        if (fmt != null)
        {
            return fmt.Format(format, address, null);
        }

        // The first format character picks the letter case; an optional second character is placed
        // between bytes. For example "X:" gives "AA:BB:CC:DD:EE:FF" and "x" gives "aabbccddeeff".
        if (format.ToUpper().StartsWith("X"))
        {
            var sb = new System.Text.StringBuilder();

            foreach (var x in address.GetAddressBytes())
            {
                if (sb.Length > 0)
                {
                    if (format.Length > 1)
                    {
                        sb.Append(format[1]);
                    }
                }

                var b = $"{x:X2}";

                sb.AppendFormat(format[0] == 'X' ? b.ToUpper() : b.ToLower());
            }

            return sb.ToString();
        }

        throw new ArgumentException("Invalid formatting string");
    }

    /// <summary>
    /// Converts a string to a <see cref="PhysicalAddress"/>
    /// </summary>
    /// <param name="source">The string representing the address</param>
    /// <param name="default">The default value if the source is not valid</param>
    /// <returns>An instance of <see cref="PhysicalAddress"/> with the value of the source</returns>
    /// <remarks>It supports colon ':' delimited addresses, dash '-' delimited addresses, and no delimiters at all</remarks>
    public static PhysicalAddress ToPhysicalAddress(this string? source, PhysicalAddress @default)
    {
        return source.ToPhysicalAddress() ?? @default;
    }

    /// <summary>
    /// Converts a string to a <see cref="PhysicalAddress"/>
    /// </summary>
    /// <param name="source">The source string</param>
    /// <returns>An instance of <see cref="PhysicalAddress"/> or null if the source is null, empty, or not valid</returns>
    /// <remarks>It supports colon ':' delimited addresses, dash '-' delimited addresses, and no delimiters at all</remarks>
    public static PhysicalAddress? ToPhysicalAddress(this string? source)
    {
        if (source == null || source.Length == 0)
        {
            return null;
        }

        // Every character that is not a hex digit is dropped, so ':', '-' and any other separators
        // are all accepted. The input is uppercased first so that lowercase hex digits survive the
        // filter.
        var str = new string(source.ToUpper()
                                   .ToCharArray()
                                   .Where(c => char.IsDigit(c) || (c is >= 'A' and <= 'F'))
                                   .ToArray());

        // Exactly 12 hex digits, that is 6 bytes, are required after filtering.
        if (str.Length != 12)
        {
            return null;
        }

        var addr = new[]
        {
            str.Substring(0, 2).ToByte(16)!.Value, str.Substring(2, 2).ToByte(16)!.Value,
            str.Substring(4, 2).ToByte(16)!.Value, str.Substring(6, 2).ToByte(16)!.Value,
            str.Substring(8, 2).ToByte(16)!.Value, str.Substring(10, 2).ToByte(16)!.Value
        };

        return new PhysicalAddress(addr);
    }

    /// <summary>
    /// Converts <see cref="PhysicalAddress"/> objects to <see cref="Int64"/>
    /// </summary>
    /// <param name="address">The address instance to convert</param>
    /// <returns>A 64bit integer representation of the address</returns>
    public static long ToLong(this PhysicalAddress address)
    {
        // The bytes are reversed into little-endian order and padded to 8 bytes. For example
        // 00:00:00:00:01:02 becomes 0x0102, which is 258.
        return BitConverter.ToInt64(address.GetAddressBytes().Reverse().Concat(new byte[8]).Take(8).ToArray(), 0);
    }
}
