namespace MeltaVel.Core.Enums;

/// <summary>
/// Type de connexion utilisateur.
/// </summary>
public enum UserConnectionType
{
    /// <summary>
    /// Overall user status derived from which client types are connected; Disconnected means
    /// neither.
    /// </summary>
    LauncherOnly,
    AgentOnly,
    Full,
    Disconnected
}
