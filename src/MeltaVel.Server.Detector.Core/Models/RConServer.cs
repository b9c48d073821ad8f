namespace MeltaVel.Server.Detector.Core.Models;

/// <summary>
/// A game server and its connected players, as sent to UpdateConnectedPlayers.
/// </summary>
public class RConServer : IRConServer
{
    public string GameSlug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int MaxPlayers { get; set; }
    public List<RConnectedPlayer> Players { get; set; } = new();
}

public class RConnectedPlayer : IRConnectedPlayer
{
    public string Name { get; set; } = string.Empty;
    public string SteamId { get; set; } = string.Empty;
    public TimeSpan ConnectedTime { get; set; }
}
