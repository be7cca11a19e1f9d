using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Platform;

/// <summary>
/// Provides extension methods for the various Net... classes, mostly around network interfaces and hardware
/// </summary>
public static class NetworkInterfaceExtensions
{
    /// <summary>
    /// Gets all ip address bound to NICs on this machine
    /// </summary>
    /// <returns>An array of all bound IP addresses</returns>
    public static IPAddress[] GetAllIpAddresses()
    {
        var adds = new List<IPAddress>();
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var nic in interfaces)
        {
            // Unicast, anycast and multicast entries are appended in that order for each adapter,
            // so the result keeps adapter order and may hold the same address more than once.
            adds.AddRange(nic.GetIPProperties().UnicastAddresses.ToArray().Select(t => t.Address));

            // Anycast addresses are only read on Windows; the check keeps this call off other
            // platforms.
            if (OperatingSystem.IsWindows())
            {
                adds.AddRange(nic.GetIPProperties().AnycastAddresses.ToArray().Select(t => t.Address));
            }

            adds.AddRange(nic.GetIPProperties().MulticastAddresses.ToArray().Select(t => t.Address));
        }

        return adds.ToArray();
    }

    /// <summary>
    /// Gets all IP addresses associated with a network interface
    /// </summary>
    /// <param name="nic">The <see cref="NetworkInterface"/> to query</param>
    /// <returns>An array with all IP addresses on a network interface</returns>
    public static IPAddress[] GetAllIpAddresses(this NetworkInterface nic)
    {
        var adds = new List<IPAddress>();
        // Same collection order as the machine-wide overload: unicast, then anycast on Windows
        // only, then multicast.
        adds.AddRange(nic.GetIPProperties().UnicastAddresses.ToArray().Select(t => t.Address));
        if (OperatingSystem.IsWindows())
        {
            adds.AddRange(nic.GetIPProperties().AnycastAddresses.ToArray().Select(t => t.Address));
        }

        adds.AddRange(nic.GetIPProperties().MulticastAddresses.ToArray().Select(t => t.Address));

        return adds.ToArray();
    }

    /// <summary>
    /// Enumerates all unicast IP addresses on the system
    /// </summary>
    /// <returns>An enumerator to list the addresses</returns>
    public static IEnumerable<UnicastIPAddressInformation> GetUnicastAddresses()
    {
        // Lazily enumerated, so adapters are queried only when the caller starts iterating, and a
        // caller that stops early skips the rest.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();

        foreach (var nic in interfaces)
        {
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                yield return addr;
            }
        }
    }

    /// <summary>
    /// Gets the physical address associated with the NIC that contains the given IP address
    /// </summary>
    /// <param name="address">The IP address to search from</param>
    /// <returns>The MAC address associated with the host</returns>
    public static PhysicalAddress? GetPhysicalAddressFromIpAddress(IPAddress address)
    {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var nic in interfaces)
        {
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses can match here, so an IPv6 argument always yields null.
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork && addr.Address.Equals(address))
                {
                    return nic.GetPhysicalAddress();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the NIC that contains the given IP Address
    /// </summary>
    /// <param name="address">The IP address to look for</param>
    /// <returns>The <see cref="NetworkInterface"/> associated with that IP address</returns>
    public static NetworkInterface? GetInterfaceFromIpAddress(IPAddress address)
    {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var nic in interfaces)
        {
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                // Unlike the physical-address lookup, this matches any family, so IPv6 addresses
                // are found too.
                if (addr.Address.AddressFamily == address.AddressFamily && addr.Address.Equals(address))
                {
                    return nic;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the first valid IP Address from the NIC with the given name
    /// </summary>
    /// <param name="name">The name of the interface to search, not interface name</param>
    /// <param name="family">The <see cref="AddressFamily"/> to match against</param>
    /// <returns>The first valid IP Address found on the interface that is not banned</returns>
    public static IPAddress GetIpAddressFromInterface(string name, AddressFamily? family)
    {
        // Matches the adapter Name exactly and case-sensitively; the first adapter with that name
        // wins.
        var nic = NetworkInterface.GetAllNetworkInterfaces()
                                  .FirstOrDefault(n => n.Name == name);

        if (nic == null)
        {
            // IPAddress.None is returned instead of null when the adapter or a usable address is
            // missing, so callers must compare against None.
            return IPAddress.None;
        }

        // A null family accepts every family; the first address in adapter order that passes
        // IsValidForBinding is taken.
        var address = nic.GetIPProperties().UnicastAddresses
                         .Select(a => a.Address)
                         .Where(a => family is null || (a.AddressFamily == family.Value))
                         .FirstOrDefault(a => a.IsValidForBinding());

        if (address == null)
        {
            return IPAddress.None;
        }

        return address;
    }

    /// <summary>
    /// Determines if the given IP address is within the scope of subnet
    /// </summary>
    /// <param name="network">The network create</param>
    /// <param name="address">The IP address</param>
    /// <returns>True if the address is with the subnet</returns>
    public static bool IsAddressWithinSubnet(this UnicastIPAddressInformation network, IPAddress address)
    {
        // Addresses of different families are never treated as sharing a subnet.
        if (address.AddressFamily != network.Address.AddressFamily)
        {
            return false;
        }

        byte[]? masks = null;
        var bits = address.GetAddressBytes();
        var networkAddrBits = network.Address.GetAddressBytes();

        masks = address.AddressFamily switch
        {
            AddressFamily.InterNetwork   => network.IPv4Mask.GetAddressBytes(),
            AddressFamily.InterNetworkV6 => new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 0, 0, 0, 0, 0 },
            _ => null
        };

        // Any family other than IPv4 or IPv6 is reported as outside the subnet.
        if (masks == null)
        {
            return false;
        }

        // Compares byte by byte; the lengths agree because both addresses share a family.
        for (var i = 0; i < bits.Length; i++)
        {
            if ((networkAddrBits[i] & masks[i]) != (bits[i] & masks[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Determines if a network interface is enabled and wired rather than virtual and wireless
    /// </summary>
    /// <param name="nic">The <see cref="NetworkInterface"/> to check</param>
    /// <returns>Returns true if the <see cref="NetworkInterface"/> is enabled and is wired</returns>
    public static bool IsEnabledAndWired(this NetworkInterface nic) => nic.IsEnabledAndWired(false);

    /// <summary>
    /// Determines if a network interface is enabled and wired rather than virtual and wireless
    /// </summary>
    /// <param name="nic">The <see cref="NetworkInterface"/> to check</param>
    /// <param name="allowVirtualInterface">A flag that tells if virtual interfaces are considered</param>
    /// <returns>Returns true if the <see cref="NetworkInterface"/> is enabled and is wired</returns>
    public static bool IsEnabledAndWired(this NetworkInterface nic, bool allowVirtualInterface)
    {
        // Requires the adapter to be up and excludes loopback, tunnel, wireless and the adapter whose
        // description is "Microsoft Loopback Adapter". Unless virtual adapters are allowed, any
        // name or description containing "virtual" in any letter case is rejected.
        return nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                                             && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                                                             && nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
                                                             && !nic.Description.Equals("Microsoft Loopback Adapter",
                                                                  StringComparison.OrdinalIgnoreCase) && (allowVirtualInterface || (
                                                                      nic.Description.IndexOf("virtual",
                                                                          StringComparison.OrdinalIgnoreCase) < 0
                                                                      && nic.Name.IndexOf("virtual",
                                                                          StringComparison.OrdinalIgnoreCase) < 0));
    }
}
