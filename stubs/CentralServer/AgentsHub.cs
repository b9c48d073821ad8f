// Stand-in for the central web server's agent hub (the product's own server, not in these files): the hub
// that each agent reaches at its ServerWSS setting. On each connection it sends the agent the username
// configs of username-configs.json and its LocalGamesDir setting; it keeps and prints what the agents send,
// and answers HasMachineSpecsChanged against the hash of the last specs it kept.
using System.Collections.Concurrent;
using System.Text.Json;
using MeltaVel.Agent.Core.Hardware;
using MeltaVel.Core.Models;
using Microsoft.AspNetCore.SignalR;

public class AgentsHub(IConfiguration configuration, ConcurrentDictionary<string, string> received) : Hub
{
    public override async Task OnConnectedAsync()
    {
        Keep("Connected", Context.ConnectionId);
        var configs = JsonSerializer.Deserialize<List<UsernameFileConfig>>(
            await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "username-configs.json")));
        await Clients.Caller.SendAsync("SetUsernameConfigs", configs);
        await Clients.Caller.SendAsync("SetLocalGamesDir", configuration["LocalGamesDir"]);
    }

    public bool HasMachineSpecsChanged(string hash)
    {
        var changed = !received.TryGetValue("MachineSpecsChanged", out var last)
                      || MachineSpecs.GetMd5Hash(MachineSpecs.FromJson(last)!) != hash;
        Keep("HasMachineSpecsChanged", $"{hash} -> {changed}");
        return changed;
    }

    public void MachineSpecsChanged(MachineSpecs specs) => Keep("MachineSpecsChanged", specs.ToJson());

    public void GameInstallStarted(string gameSlug, string gameTitle) => Keep("GameInstallStarted", $"{gameSlug} ({gameTitle})");

    public void UserGameProgressChanged(string gameSlug, int progress) => Keep("UserGameProgressChanged", $"{gameSlug} {progress}%");

    public void GameInstallFinished(string gameSlug, string gameTitle) => Keep("GameInstallFinished", $"{gameSlug} ({gameTitle})");

    public void SendMessageToServer(string message) => Keep("SendMessageToServer", message);

    private void Keep(string name, string value)
    {
        received[name] = value;
        Console.WriteLine($"{name}: {value}");
    }
}
