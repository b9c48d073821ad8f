// Stand-in for the product's central web server (not in these files): receives what the detector posts
// to /api/server/UpdateAvailableServers and /api/server/UpdateConnectedPlayers, only with its ApiKey
// in the x-api-key header (401 otherwise), and keeps and prints the last body of each.
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(args);
var received = new ConcurrentDictionary<string, string>();
builder.Services.AddSingleton(received);
builder.Services.AddSignalR();
var app = builder.Build();

foreach (var endpoint in new[] { "UpdateAvailableServers", "UpdateConnectedPlayers" })
{
    app.MapPost($"/api/server/{endpoint}", async (HttpRequest request) =>
    {
        if (request.Headers["x-api-key"] != app.Configuration["ApiKey"]) return Results.Unauthorized();
        var body = await new StreamReader(request.Body).ReadToEndAsync();
        received[endpoint] = body;
        Console.WriteLine($"{endpoint}: {body}");
        return Results.Ok();
    });
}
app.MapHub<AgentsHub>("/agentHub");
app.Run();
