// BelratiaCloud: a plain stand-in for Belratia's cloud (the REST API at www.belratia-iot.com) and its
// push service (a Pusher-style WebSocket at ws-CLUSTER.pusher.com), used for running and testing
// SOLNOTEC offline. It is not the real service: it serves just the calls the driver in src/Devices
// makes, with one account from accounts.json beside the executable, tokens and shower state kept in
// memory. offline.sh starts it on https://127.0.0.1:443 with the certificate given by BELRATIA_CERT
// and BELRATIA_KEY (PEM paths, from environment variables or --BELRATIA_CERT=... arguments).
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

const string Prefix = "private-encrypted-";

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var cert = X509Certificate2.CreateFromPemFile(builder.Configuration["BELRATIA_CERT"]!, builder.Configuration["BELRATIA_KEY"]);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(cert)));
var app = builder.Build();
app.UseWebSockets();

var account = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!;
string appKey = (string)account["app_key"]!, secret = (string)account["app_secret"]!;
var showers = account["showers"]!.AsArray().Select(s => new Shower((string)s!["channel"]!, s["state"]!.AsObject())).ToList();
var tokens = new HashSet<string>();
var clients = new List<Client>();
var gate = new object(); // guards tokens, clients, their channels and all shower state
var plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }; // \" rather than \u0022

Shower? Find(string? serial) => showers.FirstOrDefault(s => string.Equals((string?)s.State["serial_number"], serial, StringComparison.OrdinalIgnoreCase));
string Sign(string socketId, string channel) =>
    appKey + ":" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(socketId + ":" + channel)));

// REST API. Everything under api/shower needs the X-Api-Token of a login.
app.Use(async (ctx, next) =>
{
    bool known;
    lock (gate) known = tokens.Contains(ctx.Request.Headers["X-Api-Token"].ToString());
    if (ctx.Request.Path.StartsWithSegments("/api/shower") && !known) ctx.Response.StatusCode = 401;
    else await next();
});

app.MapGet("/api/authenticate/user", (string? email, string? password) =>
{
    if (email != (string?)account["email"] || password != (string?)account["password"]) return Results.Unauthorized();
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    lock (gate) tokens.Add(token);
    return Results.Json(new { token });
});

app.MapGet("/api/shower/shower_names", () =>
    Results.Json(showers.Select(s => new { serial_number = (string?)s.State["serial_number"], name = (string?)s.State["name"] })));

app.MapGet("/api/shower/details", (string? serial_number) =>
{
    lock (gate) return Find(serial_number) is { } s ? Results.Content(s.State.ToJsonString(), "application/json") : Results.NotFound();
});

app.MapGet("/api/shower/credentials", (string? serial_number) => Find(serial_number) is { } s
    ? Results.Json(new { app_key = appKey, cluster = (string?)account["cluster"], channel = s.Channel })
    : Results.NotFound());

app.MapPost("/api/shower/pusher_auth", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Results.BadRequest();
    var form = await request.ReadFormAsync();
    if (Find(form["serial_number"]) is not { } s) return Results.NotFound();
    string channel = form["channel_name"].ToString(), socketId = form["socket_id"].ToString();
    if (channel != Prefix + s.Channel || socketId == "") return Results.StatusCode(403);
    // Only the key:signature pair is returned. Pusher's own service expects the auth answer for a
    // private-encrypted channel to carry a shared_secret as well, and its clients use that secret
    // to decrypt the channel's events.
    return Results.Json(new { auth = Sign(socketId, channel) });
});

// Push service: one WebSocket per client; frames are {"event","data","channel"} with data a JSON string.
app.Map("/app/{key}", async (HttpContext ctx, string key) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var client = new Client(ws);
    if (key != appKey)
    {
        await client.Send(Frame("pusher:error", new JsonObject { ["message"] = "Application does not exist", ["code"] = 4001 }, null));
        await ws.CloseAsync((WebSocketCloseStatus)4001, "Application does not exist", default);
        return;
    }
    var socketId = $"{Random.Shared.Next(100, 999999)}.{Random.Shared.Next(100, 999999)}";
    lock (gate) clients.Add(client);
    try
    {
        await client.Send(Frame("pusher:connection_established", new JsonObject { ["socket_id"] = socketId, ["activity_timeout"] = 120 }.ToJsonString(), null));
        while (await client.Receive() is { } text)
        {
            try { await Handle(client, socketId, JsonNode.Parse(text)!); }
            catch (Exception ex) { await client.Send(Frame("pusher:error", new JsonObject { ["message"] = ex.Message }, null)); }
        }
    }
    catch (WebSocketException) { } // the client went away
    finally { lock (gate) clients.Remove(client); }
});

async Task Handle(Client client, string socketId, JsonNode msg)
{
    string? evt = (string?)msg["event"], channel = (string?)msg["channel"];
    var data = msg["data"] is JsonValue v && v.TryGetValue(out string? s) ? JsonNode.Parse(s) : msg["data"];
    switch (evt)
    {
        case "pusher:ping":
            await client.Send(Frame("pusher:pong", "{}", null));
            break;
        case "pusher:subscribe":
            channel = (string?)data?["channel"];
            if (channel == null || (string?)data?["auth"] != Sign(socketId, channel))
            {
                await client.Send(Frame("pusher:subscription_error", new JsonObject { ["type"] = "AuthError", ["error"] = "Invalid signature", ["status"] = 401 }.ToJsonString(), channel));
                break;
            }
            lock (gate) client.Channels.Add(channel);
            await client.Send(Frame("pusher:subscription_succeeded", "{}", channel));
            break;
        case "client-control":
            string report;
            Client[] subscribers;
            lock (gate)
            {
                if (channel == null || !client.Channels.Contains(channel)) throw new InvalidOperationException("Not subscribed to " + channel);
                var shower = showers.FirstOrDefault(x => Prefix + x.Channel == channel) ?? throw new InvalidOperationException("No shower on " + channel);
                Apply(shower.State, (string?)data?["data"]?["action"], data?["data"]?["params"]);
                report = Report(shower.State);
                subscribers = clients.Where(c => c.Channels.Contains(channel)).ToArray();
            }
            // Reports go out as plain JSON on a private-encrypted channel. On Pusher's own
            // service, event data on such channels arrives as a nonce and ciphertext encrypted
            // with the channel's shared secret.
            foreach (var c in subscribers) await c.Send(Frame("belratia.out", report, channel));
            break;
    }
}

await app.RunAsync();

string Frame(string evt, JsonNode? data, string? channel)
{
    var frame = new JsonObject { ["event"] = evt, ["data"] = data };
    if (channel != null) frame["channel"] = channel;
    return frame.ToJsonString(plain);
}

// Applies one control command (MineTroJSONControl.data) to a shower's state.
static void Apply(JsonObject s, string? action, JsonNode? p)
{
    switch (action)
    {
        case "SET_START":
            s["mode"] = "shower";
            break;
        case "SET_SHOWER": // p is a MineTroJSONShowerSet: take over the settings the state has, and the outlets' active flags
            foreach (var (k, value) in p!.AsObject())
                if (k != "outlets" && s.ContainsKey(k)) s[k] = value?.DeepClone();
            foreach (var o in p["outlets"]?.AsArray() ?? [])
                if (s["outlets"]!.AsArray().FirstOrDefault(x => (int?)x!["position"] == (int?)o!["position"]) is { } mine) mine["active"] = o!["active"]?.DeepClone();
            s["time_remaining"] = s["timer_length"]?.DeepClone();
            s["mode"] = "shower";
            break;
        case "SET_TARGET_TEMP":
            s["target_temperature"] = (int)p!["target_temperature"]!;
            break;
        case "SET_STOP":
            s["mode"] = "off";
            break;
        default:
            throw new ArgumentException("Unknown action " + action);
    }
}

// A REPORT (MineTroJSONReport) of a shower's state, as a JSON string.
static string Report(JsonObject s)
{
    JsonNode? Copy(string key) => s[key]?.DeepClone();
    var title = s["presets"]?.AsArray().FirstOrDefault(p => (int?)p!["position"] == (int?)s["active_preset"])?["title"];
    return new JsonObject
    {
        ["type"] = "REPORT",
        ["serial_number"] = Copy("serial_number"),
        ["current_firmware_version"] = Copy("current_firmware_version"),
        ["data"] = new JsonObject
        {
            ["current_mode"] = Copy("mode"),
            ["current_temperature"] = Copy("current_temperature"),
            ["active_preset"] = Copy("active_preset"),
            ["title"] = title?.DeepClone(),
            ["target_temperature"] = Copy("target_temperature"),
            ["timer_enabled"] = Copy("timer_enabled"),
            ["time_remaining"] = Copy("time_remaining"),
            ["outlets"] = Copy("outlets"),
            ["presets"] = Copy("presets"),
        },
    }.ToJsonString();
}

record Shower(string Channel, JsonObject State);

class Client(WebSocket ws)
{
    public readonly HashSet<string> Channels = new();
    readonly SemaphoreSlim sending = new(1, 1);

    public async Task Send(string text)
    {
        await sending.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
        catch (Exception) { } // a closed socket just misses the frame
        finally { sending.Release(); }
    }

    // The next text message, or null once the client closes.
    public async Task<string?> Receive()
    {
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, default);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                return null;
            }
            text.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
        }
    }
}
