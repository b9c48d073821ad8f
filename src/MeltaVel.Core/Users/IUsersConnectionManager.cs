using MeltaVel.Core.Dtos;
using MeltaVel.Core.Enums;
using MeltaVel.Core.Models;

namespace MeltaVel.Core.Users;

/// <summary>
/// Classe de gestionnaire de connexions des utilisateurs du launcher et du agent local (liste des utilisateurs connectés & historique de connexion).
/// </summary>
public interface IUsersConnectionManager
{
    /// <summary>
    /// Ajoute une connexion à la liste des connexions actives.
    /// </summary>
    /// <param name="connectionId">ID de connexion singnalR.</param>
    /// <param name="userId">ID de l'utilisateur</param>
    /// <param name="clientType">Type de client utilisé (voir ClientConnectionType)</param>
    /// <returns>Entrée de connexion de l'utilisateur.</returns>
    UserConnectionEntry AddUser(string connectionId, string userId, ClientConnectionType clientType);

    /// <summary>
    /// Supprime une connexion de la liste des connexions actives.
    /// </summary>
    /// <param name="connectionId">ID de connexion singnalR.</param>
    void RemoveConnection(string connectionId);

    /// <summary>
    /// Obtient la liste des connexions actives.
    /// </summary>
    /// <returns>Liste des connexions actives.</returns>
    List<LiveUser> GetConnections();

    /// <summary>
    /// Change le status d'un utilisateur (ex: Connecté avec le launcher, me met à jour l'état en live aux autres utilisateurs.).
    /// </summary>
    /// <param name="userId">ID de l'utilisateur</param>
    /// <param name="newStatus">Nouveau status.</param>
    void ChangeStatus(string userId, UserConnectionType newStatus);

    /// <summary>
    /// Change l'activité d'un utilisateur (ex: Joue à un jeu, me met à jour l'état en live aux autres utilisateurs.).
    /// </summary>
    /// <param name="userId">ID de l'utilisateur</param>
    /// <param name="activity">Nouvelle activité.</param>
    void ChangeActivity(string userId, UserActivity activity);

    /// <summary>
    /// Passing excludeConnectionId lets a disconnect handler ask whether the user would have no
    /// connections left once the closing one is gone.
    /// </summary>
    bool IsUserFullyDisconnected(string userId, string? excludeConnectionId = null);
    ClientConnectionType GetConnectionType(string connectionId);
    List<string> GetConnectionIds(string userId);
    bool HasAgentConnections(string userId);
    bool HasWebConnections(string userId);
    HashSet<ConnectionInfo> GetUserConnectionInfos(string userId);
    /// <summary>
    /// Keyed by string; the key is not shown to be connection or user ID, so callers should not
    /// mutate the returned dictionary unless its ownership is known.
    /// </summary>
    Dictionary<string, UserConnectionEntry> GetAllConnectionEntries();

    /// <summary>
    /// Progress is stored per user, not per connection, so every client of that user sees the same
    /// value.
    /// </summary>
    void SetUserDownloadProgress(string userId, int progress);
    
    
    
    
    UserConnectionEntry GetUserConnectionEntry(string userId);
    Enums.UserConnectionType GetCurrentStatus(string userId);
    /// <summary>
    /// ComputeStatus derives the status from the live connections, while GetCurrentStatus returns
    /// what is stored; the two can differ until ChangeStatus is called.
    /// </summary>
    Enums.UserConnectionType ComputeStatus(string userId);
}
