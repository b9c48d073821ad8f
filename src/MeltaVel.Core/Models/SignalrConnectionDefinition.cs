namespace MeltaVel.Core.Models;

/// <summary>
/// Une connexion SignalR ouverte sur l'agent.
/// </summary>
public class SignalrConnectionDefinition
{
    public string ConnectionId { get; set; }

    public string Description { get; set; }

    public bool Connected { get; set; }
}
