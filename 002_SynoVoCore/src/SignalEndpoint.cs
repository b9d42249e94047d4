/*
 * Turns a host, host:port, bracketed IPv6 literal or full ws/wss URL into the signaling WebSocket
 * address. Full URLs keep their own scheme and get the /v1/ws path only when their path is empty
 * or root. Bare hosts get wss on port 443 and ws on any other port. TryCreate sets a default
 * address before it can fail, and DisplayHost relies on it to show a short host form.
 */
using System.Net;
using System.Net.Sockets;

namespace SynoVo.Core;

public static class SignalEndpoint
{
    public const string DefaultHost = "203.0.113.10";
    public const int DefaultPort = 443;

    public static bool TryCreate(string? hostOrUrl, out Uri uri)
    {
        uri = new Uri($"wss://{DefaultHost}:{DefaultPort}/v1/ws");
        var normalized = hostOrUrl?.Trim() ?? "";
        if (normalized.Length == 0) return false;
        if (normalized.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var parsedUri) ||
                parsedUri.Scheme is not ("ws" or "wss") ||
                string.IsNullOrEmpty(parsedUri.Host)) return false;
            uri = parsedUri.AbsolutePath is "/" or ""
                ? new UriBuilder(parsedUri) { Path = "/v1/ws" }.Uri
                : parsedUri;
            return true;
        }

        var host = normalized;
        var port = DefaultPort;
        // "[::1]:8080" gives host ::1 and port 8080. Input fails when no ] follows or the brackets
        // are empty.
        if (normalized.StartsWith('['))
        {
            var close = normalized.IndexOf(']');
            if (close <= 1) return false;
            host = normalized[1..close];
            var suffix = normalized[(close + 1)..];
            if (suffix.Length > 0 &&
                (!suffix.StartsWith(':') || !int.TryParse(suffix[1..], out port) || port is < 1 or > 65535))
                return false;
        }
        else if (!IPAddress.TryParse(normalized, out var literal) ||
                 literal.AddressFamily != AddressFamily.InterNetworkV6)
        {
            // Reached for names and IPv4 text, while a bare IPv6 literal skips it so its colons
            // are not read as a port. "example.org:8080" has one colon and splits, but text with
            // several colons stays whole for IsHost to judge.
            var colon = normalized.LastIndexOf(':');
            if (colon > 0 &&
                normalized.Count(character => character == ':') == 1)
            {
                host = normalized[..colon];
                if (!int.TryParse(normalized[(colon + 1)..], out port) || port is < 1 or > 65535)
                    return false;
            }
        }
        if (!IsHost(host)) return false;
        // IPv6 hosts are put back in brackets so the URI text parses.
        var formattedHost = IPAddress.TryParse(host, out var address) &&
            address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{address}]"
            : host;
        // The TLS port takes the encrypted scheme; any other port is plain, as a local server is.
        var scheme = port == DefaultPort ? "wss" : "ws";
        return Uri.TryCreate($"{scheme}://{formattedHost}:{port}/v1/ws", UriKind.Absolute, out uri);
    }

    public static string DisplayHost(string? hostOrUrl)
    {
        if (!TryCreate(hostOrUrl, out var uri)) return DefaultHost;
        var host = uri.Host;
        // Port 443 is left out, so the default port shows just the host.
        if (uri.Port == DefaultPort) return host;
        return host.Contains(':') && !host.StartsWith('[') ? $"[{host}]:{uri.Port}" : $"{host}:{uri.Port}";
    }

    static bool IsHost(string host)
    {
        // IP text passes at once. Names may hold only letters, digits, hyphens and dots, up to 253
        // characters.
        if (IPAddress.TryParse(host, out _)) return true;
        if (host.Length is > 253 or 0) return false;
        foreach (var character in host)
        {
            if (!char.IsLetterOrDigit(character) && character is not ('-' or '.'))
                return false;
        }
        return true;
    }
}
