/*
 * Property contracts for RCON data: a named player, one with Steam id and connection time, a
 * server with slug, name, capacity and players, and a bare player list.
 */
namespace MeltaVel.Server.Detector.Core.Models;

public interface IConnectedPlayer
{
    public string Name { get; set; }
}

public interface IRConnectedPlayer : IConnectedPlayer
{
    public string SteamId { get; set; }
    public TimeSpan ConnectedTime { get; set; }
}

public interface IRConServer
{
    public string GameSlug { get; set; }
    public string Name { get; set; }
    public int MaxPlayers { get; set; }
    public List<RConnectedPlayer> Players { get; set; }
}

public interface IRConServerPlayers
{
    public List<IRConnectedPlayer> Players { get; set; }
}
