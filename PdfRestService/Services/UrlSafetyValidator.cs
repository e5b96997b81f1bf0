using System.Net;
using System.Net.Sockets;

namespace PdfRestService.Services;

/// <summary>
/// Shared gatekeeper for any feature that fetches a caller-supplied URL
/// server-side.
/// </summary>
/// <remarks>
/// Scope, stated honestly: this checks the surface URL and the address it
/// currently resolves to. It does not defend against DNS rebinding (a hostname
/// that resolves to a public IP here and to an internal address seconds later)
/// — that requires connecting to a vetted IP while keeping the original
/// hostname in the Host header. Each caller is responsible for re-validating
/// any redirect target it chooses to follow through this same validator.
/// </remarks>
public static class UrlSafetyValidator
{
    /// <summary>
    /// Named <see cref="HttpClient"/> registration for outbound fetches made with
    /// addresses that have passed <see cref="IsPubliclyRoutableHttpUrlAsync"/>.
    /// </summary>
    public const string SafeFetchClientName = "SafeUrlFetch";

    /// <summary>
    /// Parses and accepts only absolute http/https URIs.
    /// </summary>
    public static bool TryParseHttpUrl(string? url, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(url))
            return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
            return false;
        if (parsed.Scheme is not ("http" or "https"))
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>
    /// True when every address the host actually resolves to is publicly
    /// routable. Rejects loopback, RFC1918 private, link-local, CGN, unique-local
    /// (IPv6), multicast (IPv6), and the unspecified/zero address — closing the
    /// literal-IP and single-resolution cases. Does NOT defend against DNS
    /// rebinding or all CNAME edge cases (see class doc).
    ///
    /// Returns false (rejects) on DNS resolution failure, a hostname that
    /// resolves to an empty address set, any loopback/private/reserved/zero
    /// address, or a literal IP in that same unsafe ranges. A literal public IP
    /// passes without any DNS lookup.
    /// </summary>
    public static async Task<bool> IsPubliclyRoutableHttpUrlAsync(Uri uri)
    {
        if (uri.Scheme is not ("http" or "https"))
            return false;

        IPAddress[] addresses;
        // A literal IP is judged as written, with no DNS lookup.
        if (IPAddress.TryParse(uri.Host, out var literal))
        {
            addresses = [literal];
        }
        else
        {
            try
            {
                addresses = await Dns.GetHostAddressesAsync(uri.Host);
            }
            catch
            {
                // Any resolution failure rejects the URL rather than letting it through.
                return false;
            }
        }

        if (addresses.Length == 0)
            return false;

        // All addresses must be public; one private result among several rejects the whole host.
        return addresses.All(ip => !IsPrivateOrReserved(ip));
    }

    private static bool IsPrivateOrReserved(IPAddress address)
    {
        // Normalise IPv4-mapped IPv6 (::ffff:a.b.c.d) to its IPv4 form first, so
        // an attacker can't sneak a private IPv4 through IPv6 notation.
        var candidate = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

        if (IPAddress.IsLoopback(candidate))
            return true;

        if (candidate.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = candidate.GetAddressBytes();

            // 0.0.0.0/8 — "this network" / unspecified
            if (bytes[0] == 0)
                return true;

            // 10.0.0.0/8 — RFC1918
            if (bytes[0] == 10)
                return true;

            // 127.0.0.0/8 — loopback (covered by IsLoopback above; defence in depth)
            if (bytes[0] == 127)
                return true;

            // 169.254.0.0/16 — link-local (incl. the 169.254.169.254 cloud metadata endpoint)
            if (bytes[0] == 169 && bytes[1] == 254)
                return true;

            // 172.16.0.0/12 — RFC1918
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                return true;

            // 192.168.0.0/16 — RFC1918
            if (bytes[0] == 192 && bytes[1] == 168)
                return true;

            // 100.64.0.0/10 — CGN/shared address space
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
                return true;

            return false;
        }

        if (candidate.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // :: — unspecified
            if (candidate.Equals(IPAddress.IPv6Any))
                return true;

            // link-local, site-local, multicast
            if (candidate.IsIPv6LinkLocal || candidate.IsIPv6SiteLocal || candidate.IsIPv6Multicast)
                return true;

            // fc00::/7 — unique-local
            if ((candidate.GetAddressBytes()[0] & 0xFE) == 0xFC)
                return true;

            return false;
        }

        // Any other address family is treated as unsafe by default.
        return true;
    }
}
