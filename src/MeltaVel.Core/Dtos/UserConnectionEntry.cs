namespace MeltaVel.Core.Dtos;

/// <summary>
/// Nommé par IUsersConnectionManager, que seul le serveur central implémente ; ses membres sont les siens.
/// </summary>
public class UserConnectionEntry
{
}
