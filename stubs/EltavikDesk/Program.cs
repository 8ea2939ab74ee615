// A stand-in for an EltavikDesk server, so that Zyron can be run and tested on this machine; not the real server.
// It speaks the control channel and the relay of shared/protocol.md over WebSockets on the address given with --urls,
// with one account, its groups and devices read from data.json and kept in memory, and an agent of its own for each
// online device that can share its desktop: two displays that it draws, marks where a button goes down and the keys typed.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var server = new Server(data);
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
app.Map("/control.ashx", server.ControlAsync);
app.Map("/meshrelay.ashx", server.RelayAsync);
app.Run();

sealed class Server(JsonNode data)
{
    readonly object gate = new();
    readonly string account = (string)data["account"]!["name"]!, password = (string)data["account"]!["password"]!;
    readonly List<JsonNode> groups = [.. data["groups"]!.AsArray().Select(group => group!.DeepClone())];
    readonly List<JsonNode> nodes = [.. data["nodes"]!.AsArray().Select(node => node!.DeepClone())];
    readonly List<Peer> clients = [];
    readonly HashSet<string> cookies = [], relayCookies = [];
    readonly ConcurrentDictionary<string, (TaskCompletionSource<Peer> Browser, TaskCompletionSource<JsonNode> Agent)> pairings = new();
    string UserId => "user//" + account;

    public async Task ControlAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        var parts = context.Request.Headers["x-meshauth"].ToString().Split(',');
        var peer = new Peer(await context.WebSockets.AcceptWebSocketAsync());
        if (parts.Length != 2 || Decode(parts[0]) != account || Decode(parts[1]) != password)
        {
            await peer.SendAsync(new JsonObject { ["action"] = "close", ["cause"] = "noauth" });
            try { await peer.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "noauth", default); } catch (WebSocketException) { }
            return;
        }
        await peer.SendAsync(new JsonObject { ["action"] = "userinfo", ["userinfo"] = new JsonObject { ["_id"] = UserId, ["name"] = account } });
        lock (gate) clients.Add(peer);
        try
        {
            while (await peer.ReceiveAsync() is { } message)
                if (message.Type == WebSocketMessageType.Text && JsonNode.Parse(message.Data) is JsonObject command) await HandleAsync(peer, command);
        }
        catch (Exception ex) when (ex is WebSocketException or JsonException) { }
        finally { lock (gate) clients.Remove(peer); }
    }

    static string? Decode(string text) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); } catch (FormatException) { return null; } }

    JsonObject Mesh(JsonNode group) => new() { ["_id"] = (string)group["_id"]!, ["name"] = (string)group["name"]!,
        ["links"] = new JsonObject { [UserId] = new JsonObject { ["rights"] = (long)group["rights"]! } } };

    async Task HandleAsync(Peer peer, JsonObject command)
    {
        string Text(string name) => command[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
        var answer = new JsonObject { ["action"] = Text("action") };
        if (Text("responseid").Length > 0) answer["responseid"] = Text("responseid");
        var events = new List<JsonObject>();
        lock (gate)
        {
            switch (Text("action"))
            {
                case "meshes": answer["meshes"] = new JsonArray([.. groups.Select(Mesh)]); break;
                case "nodes":
                    answer["nodes"] = new JsonObject(groups.Select(group => KeyValuePair.Create((string)group["_id"]!,
                        (JsonNode?)new JsonArray([.. nodes.Where(node => (string)node["meshid"]! == (string)group["_id"]!).Select(node => node.DeepClone())]))));
                    break;
                case "authcookie":
                    answer["cookie"] = NewCookie(cookies); answer["rcookie"] = NewCookie(relayCookies);
                    break;
                case "ping": answer["action"] = "pong"; break;
                case "createmesh":
                    if (Text("meshname").Trim().Length == 0) { answer["result"] = "Device group name is required."; break; }
                    var created = new JsonObject { ["_id"] = "mesh//" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), ["name"] = Text("meshname").Trim(), ["rights"] = 4294967295L };
                    groups.Add(created);
                    events.Add(Renamed(Mesh(created), "createmesh"));
                    answer["result"] = "ok";
                    break;
                case "deletemesh":
                    var removed = groups.FirstOrDefault(group => (string)group["_id"]! == Text("meshid"));
                    if (removed is null) { answer["result"] = "Unknown device group."; break; }
                    groups.Remove(removed);
                    nodes.RemoveAll(node => (string)node["meshid"]! == Text("meshid"));
                    events.Add(new() { ["action"] = "deletemesh", ["meshid"] = Text("meshid") });
                    answer["result"] = "ok";
                    break;
                case "changeDeviceMesh":
                    var ids = command["nodeids"]?.AsArray().Select(id => (string?)id).ToList() ?? [];
                    var moving = nodes.Where(node => ids.Contains((string)node["_id"]!)).ToList();
                    if (!groups.Any(group => (string)group["_id"]! == Text("meshid")) || moving.Count != ids.Count) { answer["result"] = "Unknown device or device group."; break; }
                    foreach (var node in moving) { node["meshid"] = Text("meshid"); events.Add(new() { ["action"] = "changenode", ["node"] = node.DeepClone() }); }
                    answer["result"] = "ok";
                    break;
                case "msg" when Text("type") == "tunnel":
                    JoinAgent(Text("nodeid"), Text("value"));
                    return;
                default: return;
            }
        }
        await peer.SendAsync(answer);
        Peer[] everyone;
        lock (gate) everyone = [.. clients];
        foreach (var change in events)
            foreach (var client in everyone)
                try { await client.SendAsync(new JsonObject { ["action"] = "event", ["event"] = change.DeepClone() }); } catch (WebSocketException) { }
    }

    static JsonObject Renamed(JsonObject mesh, string action)
    {
        mesh["meshid"] = mesh["_id"]!.DeepClone(); mesh.Remove("_id"); mesh["action"] = action;
        return mesh;
    }

    static string NewCookie(HashSet<string> issued)
    {
        var cookie = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        issued.Add(cookie);
        return cookie;
    }

    // The device's agent joins the relay under the tunnel's id, proving the relay cookie; only an online agent that can share its desktop does.
    void JoinAgent(string nodeId, string value)
    {
        var query = QueryHelpers.ParseQuery(value.Contains('?') ? value[value.IndexOf('?')..] : "");
        var node = nodes.FirstOrDefault(node => (string)node["_id"]! == nodeId);
        if (node is null || ((long)node["conn"]! & 1) == 0 || ((long)node["agent"]!["caps"]! & 1) == 0 || query["nodeid"] != nodeId || !relayCookies.Contains(query["rauth"].ToString())) return;
        pairings.GetOrAdd(query["id"].ToString(), _ => (new(), new())).Agent.TrySetResult(node.DeepClone());
    }

    public async Task RelayAsync(HttpContext context)
    {
        var query = context.Request.Query;
        bool known;
        lock (gate) known = cookies.Contains(query["auth"].ToString());
        if (!context.WebSockets.IsWebSocketRequest || !known || query["id"].ToString().Length == 0) { context.Response.StatusCode = 403; return; }
        var peer = new Peer(await context.WebSockets.AcceptWebSocketAsync());
        var pairing = pairings.GetOrAdd(query["id"].ToString(), _ => (new(), new()));
        try
        {
            var node = await pairing.Agent.Task.WaitAsync(TimeSpan.FromSeconds(30));
            var agent = new Agent(node, peer);
            await peer.SendTextAsync("c");
            while (await peer.ReceiveAsync() is { } message) await agent.HandleAsync(message.Type, message.Data);
        }
        catch (Exception ex) when (ex is WebSocketException or TimeoutException or InvalidDataException) { }
        finally { pairings.TryRemove(query["id"].ToString(), out _); peer.Socket.Abort(); }
    }
}

sealed class Peer(WebSocket socket)
{
    readonly SemaphoreSlim sending = new(1, 1);
    public WebSocket Socket => socket;

    public Task SendAsync(JsonNode message) => SendTextAsync(message.ToJsonString());
    public Task SendTextAsync(string text) => SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);

    public async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        await sending.WaitAsync();
        try { await socket.SendAsync(data, type, true, default); }
        finally { sending.Release(); }
    }

    public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync()
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return (result.MessageType, message.ToArray());
        }
    }
}
