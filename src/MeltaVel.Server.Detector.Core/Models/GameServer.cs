namespace MeltaVel.Server.Detector.Core.Models;

/// <summary>
/// One row of the game_server table (columns in snake_case, matched by Dapper's underscore mapping).
/// </summary>
public class GameServer
{
    public string GameSlug { get; set; } = string.Empty;
    public uint Port { get; set; }
    /// <summary>
    /// "tcp" or "udp".
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string GameTitle { get; set; } = string.Empty;
}
