using System.Diagnostics;

namespace SynoVo.Tests;

/// <summary>coturn and the stand-in signalling server (stubs/SignalServer, as the solution builds
/// it) on 127.0.0.1, each with a port of its own.</summary>
public sealed class SignalServer : IDisposable
{
    private readonly Process _process;

    public SignalServer() : this(null) { }

    /// <summary>[turnUrl] replaces the relay's own URL in the credentials it hands out.</summary>
    internal SignalServer(string? turnUrl)
    {
        var port = TurnRelay.FreeUdpPort();
        // The test assembly lies in tests/SynoVo.Tests/bin/<configuration>/net10.0.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = output.Parent!.Name;
        var stub = output;
        while (!Directory.Exists(Path.Combine(stub.FullName, "stubs"))) stub = stub.Parent!;
        var dll = Path.Combine(stub.FullName, "stubs", "SignalServer", "bin", configuration, "net10.0", "SignalServer.dll");
        _process = TurnRelay.StartAndWait("dotnet",
            $"{dll} --listen http://127.0.0.1:{port} --turn {turnUrl ?? Relay.Url} --secret {TurnRelay.Secret}", "listening on");
        Uri = new Uri($"ws://127.0.0.1:{port}/v1/ws");
    }

    public TurnRelay Relay { get; } = new();

    public Uri Uri { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        Relay.Dispose();
    }
}
