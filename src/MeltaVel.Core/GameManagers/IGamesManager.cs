using MeltaVel.Core.Models;
using MeltaVel.Core.Models.Api;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeltaVel.Core.GameManagers;

/// <summary>
/// Interface de gestionnaire des jeux.
/// </summary>
public interface IGamesManager
{
    /// <summary>
    /// Télécharge et installe un jeu dans le systeme de fichier local de l'utilisateur.
    /// </summary>
    /// <param name="gameSlug">ID du jeu</param>
    /// <returns>Résultat de l'opération.</returns>
    Task<TR> DownloadAndInstallGameFromSFTP(string gameSlug, string currentUsername);


    /// <summary>
    /// Détecte la présence des jeux dans le dossier de jeux local
    /// </summary>
    /// <returns>Liste des jeux trouvés</returns>
    Task<List<InstallableGame>> GetAllGames(string? gamesDir = null);

    /// <summary>
    /// Obtient un jeu.
    /// </summary>
    /// <param name="gameSlug">slug du jeu.</param>
    /// <returns>Jeu.</returns>
    Task<InstallableGame> GetGame(string gameSlug);

    /// <summary>
    /// Ajoute un jeu au format .tgz dans le dossier d'archives des jeux.
    /// </summary>
    /// <param name="game">Modèle du jeu à ajouter</param>
    /// <returns>Résultat de l'opération</returns>
    Task<MeltaVel.Core.Models.Api.TR> AddGame(AddGameModel game);

    /// <summary>
    /// Retourne la liste des jeux disponibles en ligne.
    /// </summary>
    /// <returns>Liste des identifiants de jeux.</returns>
    Task<List<string>> GetGameFolders();

    /// <summary>
    /// Récupére une ressource sur l'API (image de groupe).
    /// </summary>
    /// <param name="gameSlug">ID du jeu.</param>
    /// <param name="resourceName">Nom de la ressource.</param>
    /// <param name="localPath">Chemin local de la ressource.</param>
    Task DownloadResource(string gameSlug, string resourceName, string localPath);
    
    /// <summary>
    /// Retourne la taille d'un jeu stocké sur le serveur.
    /// </summary>
    /// <param name="gameSlug">Slug du jeu</param>
    /// <returns>Ttaille en octets.</returns>
    Task<double> GetGameSize(string gameSlug);

    /// <summary>
    /// Détecte la présence d'un serveur Web.
    /// </summary>
    /// <returns>Retourne true si le serveur est détecté.</returns>
    Task<bool> IsServerDetected();

    /// <summary>
    /// Liste les exécutables d'un jeux.
    /// </summary>
    /// <param name="gameSlug">Slug du jeu.</param>
    /// <returns>Liste des exécutables d'un jeu</returns>
    Task<List<string>> ListGameStartExecutables(string gameSlug);

    /// <summary>
    /// Supprime le jeu de la liste.
    /// </summary>
    /// <param name="game">Jeu à supprimer.</param>
    /// <returns>Retourne true si la suppression a réussi.</returns>
    Task<bool> RemoveGame(InstallableGame game);
    /// <summary>
    /// Called once a game's files are on disk for the given user; the caller supplies the username
    /// that goes with the game.
    /// </summary>
    Task CompleteDownload(string username, InstallableGame game);

    /// <summary>
    /// Télécharge et installe un jeu dans le systeme de fichier local de l'utilisateur.
    /// </summary>
    /// <param name="gameSlug">ID du jeu</param>
    /// <param name="username">Nom d'utilisateur de l'utilisateur qui fait la manipulation</param>
    /// <returns>Résultat de l'opération</returns>
    Task<TR> DownloadAndInstallGameFromArchive(string gameSlug, string username);
}
