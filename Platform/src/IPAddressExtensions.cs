using System.Net;
using System.Net.NetworkInformation;

namespace Platform;

/// <summary>
/// The ip address extensions.
/// </summary>
public static class IPAddressExtensions
{

    /// <summary>
    /// The to ip 4.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <returns>
    /// The <see cref="byte[]"/>.
    /// </returns>
    private static byte[] ToIP4(this string source)
    {
        var ipstr = source.Split('.');
        if (ipstr.Length != 4)
        {
            return null;
        }

        // Each part must parse as a decimal byte, so a part above 255 or an empty part makes the
        // whole address fail.
        var i0 = ipstr[0].ToByte(10);
        var i1 = ipstr[1].ToByte(10);
        var i2 = ipstr[2].ToByte(10);
        var i3 = ipstr[3].ToByte(10);
        if (!i0.HasValue || !i1.HasValue || !i2.HasValue || !i3.HasValue)
        {
            return null;
        }

        return
        [
            i0.Value, i1.Value, i2.Value, i3.Value
        ];
    }

    /// <summary>
    /// The to ip 6.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <returns>
    /// The <see cref="byte[]"/>.
    /// </returns>
    private static byte[] ToIP6(this string source)
    {
        // An empty part stands for the "::" gap. A leading or trailing "::" gives two empty parts,
        // but the second one adds nothing because the first already padded to the target length.
        var ipstr = source.Split(':');
        var ipbytes = new byte[16];
        var ipc = ipstr.Length;
        var ipd = 0;
        var ipp = 16;
        var ipi = 0;
        if (ipstr[ipc - 1].Contains('.'))
        {
            var postfix = ipstr[ipc - 1];
            var ip4 = postfix.ToIP4();
            if (ip4 == null)
            {
                return null;
            }

            Array.Copy(ip4, 0, ipbytes, 12, 4);
            ipp -= 4;
            ipc--;
        }

        while (ipi < ipc)
        {
            if (ipstr[ipi].Length == 0)
            {
                // Zero-fills up to the position where the remaining non-empty parts, at 2 bytes
                // each, will end exactly at ipp. For "1::2", ipc is 3 at the empty part (ipi 1),
                // so the fill runs up to 16-2=14.
                while (ipd < ipp - 2 * (ipc - ipi - 1))
                {
                    ipbytes[ipd++] = 0;
                }
            }
            else
            {
                var ipi1 = ipstr[ipi].ToUInt16(16);
                if (!ipi1.HasValue || ipd + 2 > ipp)
                {
                    return null;
                }

                // Stored big-endian, with the high byte first, as IPAddress expects.
                ipbytes[ipd++] = (byte)(ipi1.Value >> 8);
                ipbytes[ipd++] = (byte)ipi1.Value;
            }

            ipi++;
        }

        return ipbytes;
    }

    /// <summary>
    /// The to ip address.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <returns>
    /// The <see cref="IPAddress"/>.
    /// </returns>
    public static IPAddress ToIPAddress(this string source) => source.ToIPAddress(null);

    /// <summary>
    /// The to ip address.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="address">
    /// The address.
    /// </param>
    /// <returns>
    /// The <see cref="IPAddress"/>.
    /// </returns>
    public static IPAddress ToIPAddress(this string source, IPAddress address)
    {
        // Null or empty input returns null, not the fallback address.
        if (source == null || source.Length == 0)
        {
            return null;
        }

        // A colon is checked first, so any input containing one is parsed only as IPv6.
        if (source.Contains(':'))
        {
            var ipbytes = source.ToIP6();
            if (ipbytes == null)
            {
                return address;
            }

            return new IPAddress(ipbytes);
        }

        if (source.Contains('.'))
        {
            var ipbytes = source.ToIP4();
            if (ipbytes == null)
            {
                return address;
            }

            return new IPAddress(ipbytes);
        }

        return address;
    }

    /// <summary>
    /// The get network interface.
    /// </summary>
    /// <param name="address">
    /// The address.
    /// </param>
    /// <returns>
    /// The <see cref="NetworkInterface"/>.
    /// </returns>
    public static NetworkInterface GetNetworkInterface(this IPAddress address) => NetworkInterfaceExtensions.GetInterfaceFromIpAddress(address);

    /// <summary>
    /// The is multicast.
    /// </summary>
    /// <param name="address">
    /// The address.
    /// </param>
    /// <returns>
    /// The <see cref="bool"/>.
    /// </returns>
    public static bool IsMulticast(this IPAddress address)
    {
        if (address == null)
        {
            return false;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            // In IPv6, multicast addresses are those whose first byte is 0xff.
            return address.GetAddressBytes()[0] == 0xff;
        }

        // IPv4 multicast covers a first byte of 224 to 239 (0xe0 to 0xef).
        return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && (address.GetAddressBytes()[0] >= 0xe0 && address.GetAddressBytes()[0] <= 0xef);
    }

    /// <summary>
    /// The is unicast.
    /// </summary>
    /// <param name="address">
    /// The address.
    /// </param>
    /// <returns>
    /// The <see cref="bool"/>.
    /// </returns>
    public static bool IsUnicast(this IPAddress address)
    {
        if (address == null)
        {
            return false;
        }

        // Multicast is excluded before the family checks, so a multicast address never reaches the
        // true branches.
        if (address.IsMulticast())
        {
            return false;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (address.Equals(IPAddress.IPv6Any))
            {
                return false;
            }
            if (address.Equals(IPAddress.IPv6None))
            {
                return false;
            }

            return true;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            if (address.Equals(IPAddress.Any))
            {
                return false;
            }
            if (address.Equals(IPAddress.Broadcast))
            {
                return false;
            }
            if (address.Equals(IPAddress.None))
            {
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// The is valid for binding.
    /// </summary>
    /// <param name="address">
    /// The address.
    /// </param>
    /// <returns>
    /// The <see cref="bool"/>.
    /// </returns>
    public static bool IsValidForBinding(this IPAddress address)
    {
        if (address == null)
        {
            return false;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (address.Equals(IPAddress.IPv6Any))
            {
                return false;
            }
            // Unlike IsUnicast, this method also rejects loopback, but it does not reject
            // multicast addresses.
            if (address.Equals(IPAddress.IPv6Loopback))
            {
                return false;
            }
            if (address.Equals(IPAddress.IPv6None))
            {
                return false;
            }

            return true;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            if (address.Equals(IPAddress.Any))
            {
                return false;
            }
            if (address.Equals(IPAddress.Broadcast))
            {
                return false;
            }
            if (address.Equals(IPAddress.Loopback))
            {
                return false;
            }
            if (address.Equals(IPAddress.None))
            {
                return false;
            }

            return true;
        }

        return false;
    }
}
