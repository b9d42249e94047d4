using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SynoVo.Net;

/// <summary>
/// A transport address the partner can be tried on, in the text form the signalling carries:
/// <c>candidate:1 1 udp {priority} {address} {port} typ {type}</c>.
/// </summary>
public sealed record IceCandidate(string Type, IPEndPoint EndPoint, int Priority)
{
    public static string Format(string type, IPEndPoint endPoint, int priority) =>
        $"candidate:1 1 udp {priority} {endPoint.Address} {endPoint.Port} typ {type}";

    public static bool TryParse(string? text, out IceCandidate candidate)
    {
        candidate = null!;
        var parts = text?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
        if (parts.Length < 8 || !parts[0].StartsWith("candidate:", StringComparison.Ordinal) || parts[6] != "typ" ||
            !int.TryParse(parts[3], out var priority) || !IPAddress.TryParse(parts[4], out var address) ||
            !int.TryParse(parts[5], out var port) || port is < 1 or > 65535)
        {
            return false;
        }
        candidate = new IceCandidate(parts[7], new IPEndPoint(address, port), priority);
        return true;
    }
}

/// <summary>The partner's candidates as they arrive from signalling; read by DirectConnect and
/// RelayConnect while they run.</summary>
public sealed class PeerList
{
    private readonly object _gate = new();
    private readonly List<IceCandidate> _items = [];

    /// <summary>Text that does not parse, or a candidate already known, is ignored.</summary>
    public void Add(string candidate)
    {
        if (!IceCandidate.TryParse(candidate, out var parsed)) return;
        lock (_gate)
        {
            if (!_items.Any(item => item.Type == parsed.Type && item.EndPoint.Equals(parsed.EndPoint)))
                _items.Add(parsed);
        }
    }

    public void Clear()
    {
        lock (_gate) _items.Clear();
    }

    internal IReadOnlyList<IceCandidate> Snapshot()
    {
        lock (_gate) return _items.ToArray();
    }
}

public static class UdpTuning
{
    private const int SioUdpConnReset = -1744830452;

    /// <summary>An IPv4 UDP socket on any free port. On Windows an ICMP port-unreachable would
    /// otherwise fail the next receive with a connection reset, so that report is turned off.</summary>
    public static UdpClient Create()
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        if (OperatingSystem.IsWindows())
            udp.Client.IOControl(SioUdpConnReset, [0, 0, 0, 0], null);
        return udp;
    }
}

public static class LocalAddresses
{
    /// <summary>The IPv4 addresses of the interfaces that are up, loopback last and only when
    /// asked for.</summary>
    public static IReadOnlyList<IPAddress> Advertise(bool includeLoopback)
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
            .Distinct()
            .ToList();
        if (includeLoopback) addresses.Add(IPAddress.Loopback);
        return addresses;
    }
}
