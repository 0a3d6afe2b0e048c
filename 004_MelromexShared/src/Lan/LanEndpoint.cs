using System.Net;
using System.Net.Sockets;

namespace Melromex.Shared.Lan;

/// <summary>Shared rules for what counts as the user's local network.</summary>
public static class LanEndpoint
{
    public const int DefaultPort = 47811;

    public static bool IsPrivate(IPAddress addr)
    {
        if (addr.AddressFamily == AddressFamily.InterNetworkV6)
            return addr.IsIPv6LinkLocal || addr.IsIPv6UniqueLocal;
        if (addr.AddressFamily != AddressFamily.InterNetwork)
            return false;
        // An IPv4 address yields four bytes, most significant octet first.
        var b = addr.GetAddressBytes();
        if (b[0] == 10) return true;                          // 10.0.0.0/8
        // The /12 block spans second octets 16 to 31, so 172.15.x.x and 172.32.x.x are outside.
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16/12
        if (b[0] == 192 && b[1] == 168) return true;          // 192.168/16
        // 169.254/16 keeps two machines cabled without DHCP counted as local.
        if (b[0] == 169 && b[1] == 254) return true;          // APIPA, self-assigned.
        return false;
    }

    /// <summary>Whether this address may be offered to a peer for direct connection.</summary>
    public static bool IsAdvertisable(IPAddress addr)
    {
        if (!IsPrivate(addr) || IPAddress.IsLoopback(addr))
            return false;
        return addr.AddressFamily != AddressFamily.InterNetworkV6 || !addr.IsIPv6LinkLocal;
        // A link-local v6 address needs a scope the peer will not have, so
        // advertising one would be an address the other machine can never use.
    }

    /// <summary>Private addresses on up interfaces, deduplicated, for binding and for advertising.</summary>
    public static IReadOnlyList<IPAddress> BindableAddresses()
    {
        try
        {
            // This filters with IsPrivate, so IPv6 link-local addresses stay in the list;
            // IsAdvertisable drops them.
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(IsPrivate)
                .Distinct()
                .ToList();
        }
        catch
        {
            // A failure listing interfaces yields an empty list, not an exception.
            return Array.Empty<IPAddress>();
        }
    }

    /// <summary>
    /// Turns whatever a person typed into an address, or rejects it.
    /// An IPv4 dotted quad, or an IPv6 literal (which is what contains a colon).
    /// </summary>
    public static bool TryParseTarget(string text, out IPAddress? addr)
    {
        addr = null;
        var t = text.Trim();
        if (t.Length == 0) return false;

        // A bare digit string is not a LAN address but an identity - "123456789"
        // otherwise *parses* as an IPv4 integer literal and then fails TCP with a
        // confusing host error.
        if (t.Replace(" ", "").All(char.IsDigit))
            return false;

        if (t.Contains(':'))
            return IPAddress.TryParse(t, out addr);
        // Only four dot-separated parts reach TryParse, which would otherwise accept shorthand
        // such as "10.1" for 10.0.0.1.
        if (t.Split('.').Length != 4)
            return false; // "192.168.1" and "192.168.1.5:80" are not addresses

        return IPAddress.TryParse(t, out addr);
    }
}
