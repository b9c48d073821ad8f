using Dapper;
using MeltaVel.Core.GameManagers;
using MeltaVel.Core.Models;
using MeltaVel.Core.Models.Api;

namespace MeltaVel.Core;

/// <summary>
/// Interface qui définit les méthodes
/// d'accession aux donnés d'une api serveur.
/// </summary>
public interface IDataService
{
    /// <summary>
    /// Obtient la liste des configurations d'assignation d'utilisateur par jeu.
    /// </summary>
    /// <returns>Liste des configurations d'assignation d'utilisateur par jeu</returns>
    Task<List<UsernameFileConfig>> GetAllUsernameConfigs();

    /// <summary>
    /// Obtient le chemin des jeux locaux.
    /// </summary>
    /// <returns>Chemin des jeux locaux.</returns>
    Task<TR<string>> GetLocalGamesDir(string userId);

    /// <summary>
    /// Obtient le nom d'utilisateur associé à un ID.
    /// </summary>
    /// <param name="userId">ID de l'utilisateur.</param>
    /// <returns>Nom d'utilisateur.</returns>
    Task<string> GetUserName(string userId);

    /// <summary>
    /// Obtient la configuration d'assignation d'un utilisateur pour un jeu.
    /// </summary>
    /// <param name="gameSlug">Slug du jeu pour lequel on souhaite obtenir l'assignation</param>
    /// <returns>Configuration d'assignation d'utilisateur pour un jeu</returns>
    Task<UsernameFileConfig> GetUsernameFileConfig(string gameSlug);

    /// <summary>
    /// Liste les utilisateurs enregistrés en base de données.
    /// </summary>
    /// <returns>Liste des utilisateurs.</returns>
    Task<List<User>> GetAllDbUsers();

    /// <summary>
    /// Sauvegarde le chemin des jeux locaux.
    /// </summary>
    /// <param name="path">Chemin des jeux locaux.</param>
    TR<string> SetLocalGamesDir(string userId, string path);
    /// <summary>
    /// Envoi un signal à l'API qui le relaie au launcher qu'un jeu est en cours d'exécution.
    /// </summary>
    /// <param name="gameSlug">Slug du jeu en cours d'exécution.</param>
    /// <param name="userId">ID de l'utilisateur effectuant la manipulation</param>
    /// <param name="sessionId">ID de la session.</param>
    /// <returns>Tâche asynchrone.</returns>
    Task SetGameStarted(string gameSlug, string userId, string sessionId);

    /// <summary>
    /// Envoi un signal à l'API qui le relaie au launcher qu'un jeu s'est arrêté.
    /// </summary>
    /// <param name="gameSlug">Slug du jeu arrêté.</param>
    /// <param name="userId">ID de l'utilisateur</param>
    /// <param name="sessionId">ID de la session.</param>
    /// <returns>Tâche asynchrone.</returns>
    Task SetGameStopped(string gameSlug, string userId, string sessionId);

    /// <summary>
    /// Obtient l'utilisateur à partir du nom d'utilisateur.
    /// </summary>
    /// <param name="username">Nom d'utilisateur de l'utilisateur à retourner.</param>
    /// <returns>Utilisateur</returns>
    Task<User> GetUserByUsername(string username);

    /// <summary>
    /// Obtient le hash de mot de passe d'un utilisateur à partir de son ID.
    /// </summary>
    /// <param name="userId">ID de l'utilisateur</param>
    /// <returns>Hash de mot de passe</returns>
    Task<string> GetUserPasswordHash(string userId);

    /// <summary>
    /// Obtient l'heure de démarrage d'un jeu.
    /// </summary>
    /// <param name="gameSlug">Slug du jeu</param>
    /// <param name="userId">ID de l'utilisateur</param>
    /// <param name="sessionId">ID de la session</param>
    /// <returns>DateTime ou null si non renseigné</returns>
    Task<DateTime?> GetGameStarted(string gameSlug, string userId, string sessionId);
    (string publicKey, string kid) GetPublicKey();
    (string publicKey, string kid) GetPublicKey(string kid);
}
