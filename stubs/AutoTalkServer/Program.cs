/*
 * A stand-in for the AutoTalk server, which can't be had here, for trying and testing the tray
 * program locally. It issues one-time secrets, accepts the daemon's WebSocket (/ws/daemon) and its
 * HTTP fallback posts, records every status and send log it receives (as the client sent them),
 * prints each one to the console, and forwards send jobs from POST /api/send to the connected
 * daemon. Everything is kept in memory only.
 *
 * Run: dotnet run --project stubs/AutoTalkServer --urls http://127.0.0.1:PORT
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
// Keep Korean names readable in the GET lists instead of \uXXXX escapes.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();
app.UseWebSockets();

var secrets = new ConcurrentDictionary<string, string>(); // device id -> last secret issued
var statuses = new List<JsonElement>();
var logs = new List<JsonElement>();
Daemon? daemon = null; // the connected daemon; the newest connection replaces older ones

IResult Error(int status, string error) =>
    Results.Json(new { success = false, error }, statusCode: status);

// Reads the request body as JSON; null when it is empty or not valid JSON.
async Task<JsonElement?> ReadJson(HttpRequest req)
{
    try
    {
        using var doc = await JsonDocument.ParseAsync(req.Body);
        return doc.RootElement.Clone();
    }
    catch (JsonException) { return null; }
}

// The device id when X-AutoTalk-Device-Id and X-AutoTalk-Secret match the last secret issued to it.
string? Authorized(HttpRequest req)
{
    var device = req.Headers["X-AutoTalk-Device-Id"].ToString();
    var secret = req.Headers["X-AutoTalk-Secret"].ToString();
    if (device.Length == 0 || secret.Length == 0 || !secrets.TryGetValue(device, out var issued)) return null;
    return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(issued))
        ? device : null;
}

void Record(string via, string device, string kind, JsonElement item)
{
    var list = kind == "status" ? statuses : logs;
    lock (list) list.Add(item.Clone());
    Console.WriteLine($"[{via}] device={device} {kind} {item.GetRawText()}");
}

async Task<IResult> IssueSecret(HttpRequest req, string via)
{
    var body = await ReadJson(req);
    if (body is null) return Error(400, "invalid_json");
    var device = body.Value.ValueKind == JsonValueKind.Object
        && body.Value.TryGetProperty("device_id", out var d) && d.ValueKind == JsonValueKind.String
        ? d.GetString() : null;
    if (string.IsNullOrWhiteSpace(device)) return Error(400, "device_id_required");
    var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    secrets[device] = secret;
    Console.WriteLine($"[http] device={device} secret issued via {via}");
    return Results.Json(new { success = true, secret });
}

app.MapPost("/api/daemon/bootstrap/secret", (HttpRequest req) => IssueSecret(req, "bootstrap"));

app.MapPost("/api/daemon/secret/issue", (HttpRequest req) =>
{
    var auth = req.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..].Trim().Length == 0)
        return Task.FromResult(Error(401, "unauthorized"));
    return IssueSecret(req, "issue");
});

app.MapPost("/api/daemon/status", async (HttpRequest req) =>
{
    if (Authorized(req) is not { } device) return Error(401, "unauthorized");
    if (await ReadJson(req) is not { } body) return Error(400, "invalid_json");
    Record("http", device, "status", body);
    return Results.Json(new { success = true });
});

app.MapPost("/api/sent/log", async (HttpRequest req) =>
{
    if (Authorized(req) is not { } device) return Error(401, "unauthorized");
    if (await ReadJson(req) is not { } body) return Error(400, "invalid_json");
    if (body.ValueKind == JsonValueKind.Array)
        foreach (var item in body.EnumerateArray()) Record("http", device, "log", item);
    else
        Record("http", device, "log", body);
    return Results.Json(new { success = true });
});

app.MapGet("/api/sent/log", () => { lock (logs) return Results.Json(logs.ToArray()); });
app.MapGet("/api/daemon/status", () => { lock (statuses) return Results.Json(statuses.ToArray()); });

app.MapPost("/api/send", async (HttpRequest req) =>
{
    if (await ReadJson(req) is not { } job) return Error(400, "invalid_json");
    var current = Volatile.Read(ref daemon);
    if (current is null || current.Socket.State != WebSocketState.Open) return Error(409, "no_daemon");
    var frame = "{\"type\":\"send\",\"data\":" + job.GetRawText() + "}";
    try
    {
        await current.SendTextAsync(frame);
    }
    catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
    {
        return Error(409, "no_daemon");
    }
    Console.WriteLine($"[ws] device={current.DeviceId} send {job.GetRawText()}");
    return Results.Json(new { success = true });
});

app.MapGet("/ws/daemon", async (HttpContext ctx) =>
{
    if (Authorized(ctx.Request) is not { } device) return Error(401, "unauthorized");
    if (!ctx.WebSockets.IsWebSocketRequest) return Error(400, "websocket_required");

    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    var me = new Daemon(device, socket);
    daemon = me;
    Console.WriteLine($"[ws] device={device} connected");
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    var buffer = new byte[8192];
    using var message = new MemoryStream();
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, stop.Token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await me.CloseAsync();
                break;
            }
            message.Write(buffer, 0, result.Count); // a message may come in several frames
            if (!result.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            if (result.MessageType == WebSocketMessageType.Text) HandleFrame(device, text);
            else Console.WriteLine($"[ws] device={device} ignored a binary message");
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
        Console.WriteLine($"[ws] device={device} connection lost: {ex.Message}");
    }
    Interlocked.CompareExchange(ref daemon, null, me);
    Console.WriteLine($"[ws] device={device} disconnected");
    return Results.Empty;
});

void HandleFrame(string device, string text)
{
    JsonElement root;
    try
    {
        using var doc = JsonDocument.Parse(text);
        root = doc.RootElement.Clone();
    }
    catch (JsonException)
    {
        Console.WriteLine($"[ws] device={device} invalid json: {text}");
        return;
    }
    var type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var t)
        && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
    var hasData = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out _);
    var data = hasData ? root.GetProperty("data") : default;
    if (type == "status" && hasData) Record("ws", device, "status", data);
    else if (type == "log" && hasData) Record("ws", device, "log", data);
    else if (type == "log_batch" && hasData && data.ValueKind == JsonValueKind.Array)
        foreach (var item in data.EnumerateArray()) Record("ws", device, "log", item);
    else Console.WriteLine($"[ws] device={device} unknown message: {text}");
}

app.Run();

// The connected daemon's socket; sends are serialized because /api/send may come concurrently.
sealed class Daemon(string deviceId, WebSocket socket)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    public string DeviceId { get; } = deviceId;
    public WebSocket Socket { get; } = socket;

    public async Task SendTextAsync(string text)
    {
        await _sendLock.WaitAsync();
        try { await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    public async Task CloseAsync()
    {
        await _sendLock.WaitAsync();
        try { await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
        finally { _sendLock.Release(); }
    }
}
