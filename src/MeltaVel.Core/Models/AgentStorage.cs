namespace MeltaVel.Core.Models;

/// <summary>
/// État de l'agent : configurations de pseudo reçues du serveur, pseudo du joueur et connexions SignalR du launcher.
/// </summary>
public class AgentStorage
{
    public List<UsernameFileConfig> UsernameFileConfigs { get; set; } = new();

    public string Username { get; set; }

    public List<SignalrConnectionDefinition> SignalrConnections { get; } = new();
}
