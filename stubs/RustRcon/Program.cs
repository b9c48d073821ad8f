// Stand-in for a Rust game server's WebSocket RCON (its web console), which the detector queries.
// Accepts ws://host:port/{Password} only, and answers each {Identifier, Message, Name} request with the
// same Identifier: "status" and "playerlist" are made from rust-server.json (hostname, map, max players, players).
using System.Net.WebSockets;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddJsonFile("rust-server.json").AddCommandLine(args);
var app = builder.Build();
var cfg = app.Configuration;
app.UseWebSockets();
app.Map("/{password}", async (HttpContext ctx, string password) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest || password != cfg["Password"])
    {
        ctx.Response.StatusCode = 401;
        return;
    }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[64 * 1024];
    try
    {
        while (true)
        {
            var received = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close) break;
            var request = JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement;
            var players = cfg.GetSection("Players").GetChildren().Select(p => new
            {
                SteamID = p["SteamID"],
                DisplayName = p["DisplayName"],
                ConnectedSeconds = int.Parse(p["ConnectedSeconds"]!)
            }).ToList();
            var message = request.GetProperty("Message").GetString() switch
            {
                "status" => $"hostname: {cfg["Hostname"]}\nversion : 2590 secure (secure mode enabled, connected to Steam3)\n"
                          + $"map     : {cfg["Map"]}\nplayers : {players.Count} ({cfg["MaxPlayers"]} max) (0 queued) (0 joining)\n",
                "playerlist" => JsonSerializer.Serialize(players),
                var other => $"Command not found: {other}"
            };
            var reply = new { Identifier = request.GetProperty("Identifier").GetInt32(), Message = message, Type = "Generic", Stacktrace = "" };
            await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
    // The client dropped the connection (the detector's client reconnects after 10 s without a message).
    catch (WebSocketException) { }
});
app.Run();
