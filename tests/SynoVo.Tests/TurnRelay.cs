using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SynoVo.Tests;

/// <summary>Debian's coturn on 127.0.0.1 with a port of its own, for the tests that need a relay.</summary>
public sealed class TurnRelay : IDisposable
{
    public const string Secret = "synovo-test-secret";
    private readonly Process _process;

    public TurnRelay()
    {
        Port = FreeUdpPort();
        _process = StartAndWait("turnserver",
            $"-n --listening-ip=127.0.0.1 --listening-port={Port} --relay-ip=127.0.0.1 --min-port=49152 --max-port=49400 " +
            $"--use-auth-secret --static-auth-secret={Secret} --realm=synovo.test --allow-loopback-peers " +
            "--no-cli --no-tls --no-dtls --no-tcp --log-file=stdout", "Total General servers");
    }

    /// <summary>Starts a server and waits until it prints the line that says it is ready.</summary>
    internal static Process StartAndWait(string program, string arguments, string readyLine)
    {
        var process = Process.Start(new ProcessStartInfo(program, arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var ready = new TaskCompletionSource();
        // Data is null once the stream closes, hence the null check.
        process.OutputDataReceived += (_, line) => { if (line.Data?.Contains(readyLine) == true) ready.TrySetResult(); };
        // Both redirected streams must be drained, or a full pipe buffer could block the server.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        ready.Task.Wait(TimeSpan.FromSeconds(20));
        return process;
    }

    public int Port { get; }

    public string Url => $"turn:127.0.0.1:{Port}";

    /// <summary>TURN REST credentials, as the signalling server makes them.</summary>
    public (string Username, string Password) Credentials(string id)
    {
        // The username is the expiry time in Unix seconds, one hour ahead, then a colon and the
        // id. With --use-auth-secret, coturn accepts the password only if it is the Base64
        // HMAC-SHA1 of that username under Secret.
        var username = $"{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}:{id}";
        return (username, Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(username))));
    }

    public static int FreeUdpPort()
    {
        // Port 0 lets the system pick the port; the probe is closed on return so coturn can bind
        // it.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
