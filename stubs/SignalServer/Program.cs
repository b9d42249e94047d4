// Stand-in for the product's signalling service, written from what WebSignalClient and
// SessionHost expect of it: JSON text frames on ws://host:port/v1/ws. It keeps registered clients
// by ID, issues session IDs, routes session messages to the other side, and makes TURN
// credentials the TURN REST way (coturn's use-auth-secret).
//
// Start:
//   dotnet run --project stubs/SignalServer -- --listen http://127.0.0.1:5080 \
//       --turn turn:127.0.0.1:3478 --secret <shared secret>
// All three are required. Once it listens it prints "listening on <address>" on stdout.

using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var listen = builder.Configuration["listen"];
var turnUrl = builder.Configuration["turn"];
var secret = builder.Configuration["secret"];
if (string.IsNullOrEmpty(listen) || string.IsNullOrEmpty(turnUrl) || string.IsNullOrEmpty(secret))
{
    Console.Error.WriteLine("usage: SignalServer --listen http://127.0.0.1:5080 --turn turn:127.0.0.1:3478 --secret <secret>");
    return 2;
}

builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(listen);

const int HeartbeatSec = 15;
const int CredentialTtl = 86400;
var clients = new ConcurrentDictionary<string, Client>();
var sessions = new ConcurrentDictionary<string, Session>();

var app = builder.Build();
app.UseWebSockets();
app.Map("/v1/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await ServeAsync(new Client(socket));
});

await app.StartAsync();
Console.WriteLine($"listening on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();
return 0;

async Task ServeAsync(Client client)
{
    try
    {
        while (await client.ReceiveAsync() is { } message)
        {
            using (message)
            {
                await HandleAsync(client, message.RootElement);
            }
        }
    }
    catch (Exception error) when (error is WebSocketException or JsonException)
    {
    }
    finally
    {
        // Only this connection's own registration is dropped; a newer one under the same ID stays.
        if (client.Id != null)
        {
            clients.TryRemove(new KeyValuePair<string, Client>(client.Id, client));
            Console.WriteLine($"gone {client.Id}");
        }
    }
}

async Task HandleAsync(Client client, JsonElement message)
{
    string Field(string name) => message.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    var sessionId = Field("sessionId");
    switch (Field("op"))
    {
        case "register":
            client.Id = Field("id");
            client.Name = Field("name");
            client.PublicKey = Field("publicKey");
            clients[client.Id] = client;
            Console.WriteLine($"register {client.Id} \"{client.Name}\"");
            await client.SendAsync(new { op = "registered", heartbeatSec = HeartbeatSec });
            break;

        case "connect":
            sessionId = Guid.NewGuid().ToString("N");
            var target = Field("target");
            await client.SendAsync(new { op = "connect.issued", sessionId });
            if (client.Id == null || !clients.TryGetValue(target, out var partner))
            {
                Console.WriteLine($"connect {client.Id} -> {target}: offline");
                await client.SendAsync(new { op = "error", code = "peer.offline", sessionId });
                break;
            }

            sessions[sessionId] = new Session(client.Id, target);
            Console.WriteLine($"connect {client.Id} -> {target}: session {sessionId}");
            await partner.SendAsync(new
            {
                op = "connect.request", sessionId, fromId = client.Id, fromName = client.Name,
                fromPublicKey = client.PublicKey, fingerprint = Field("fingerprint")
            });
            break;

        case "connect.accept":
            if (!sessions.TryGetValue(sessionId, out var accepted))
            {
                break;
            }

            // Both sides get their own credentials before the requester hears of the accept.
            foreach (var id in new[] { accepted.TargetId, accepted.RequesterId })
            {
                if (clients.TryGetValue(id, out var side))
                {
                    var username = $"{DateTimeOffset.UtcNow.AddSeconds(CredentialTtl).ToUnixTimeSeconds()}:{id}";
                    var password = Convert.ToBase64String(HMACSHA1.HashData(
                        Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(username)));
                    await side.SendAsync(new
                    {
                        op = "turn.credentials", sessionId, urls = new[] { turnUrl },
                        username, password, ttl = CredentialTtl
                    });
                }
            }

            Console.WriteLine($"accept {sessionId}");
            if (clients.TryGetValue(accepted.RequesterId, out var requester))
            {
                await requester.SendAsync(new
                {
                    op = "connect.accept", sessionId, fingerprint = Field("fingerprint")
                });
            }
            break;

        case "connect.reject":
        case "ice.candidate":
        case "session.end":
            // These go to the other side of the session as they came; dropped when the session or
            // that side is gone.
            if (sessions.TryGetValue(sessionId, out var session)
                && clients.TryGetValue(
                    session.RequesterId == client.Id ? session.TargetId : session.RequesterId,
                    out var other))
            {
                Console.WriteLine($"{Field("op")} {sessionId}");
                await other.SendAsync(message);
            }
            break;

        default:
            // ping and anything unknown get no answer.
            break;
    }
}

sealed record Session(string RequesterId, string TargetId);

sealed class Client(WebSocket socket)
{
    // A WebSocket takes one send at a time; routing from other connections sends here too.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string? Id { get; set; }
    public string Name { get; set; } = "";
    public string PublicKey { get; set; } = "";

    public async Task SendAsync<T>(T message)
    {
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // The receiver's own loop notices the broken socket and drops it.
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>One whole message, or null when the client closes.</summary>
    public async Task<JsonDocument?> ReceiveAsync()
    {
        var buffer = new ArrayBufferWriter<byte>(4096);
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.GetMemory(4096), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return null;
            }

            buffer.Advance(result.Count);
            if (result.EndOfMessage)
            {
                return JsonDocument.Parse(buffer.WrittenMemory);
            }
        }
    }
}
