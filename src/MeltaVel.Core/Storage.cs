using System.Collections.Concurrent;
using MeltaVel.Core.Models;

namespace MeltaVel.Core;

/// <summary>
/// Stockage en mémoire partagé par l'agent : dossiers de travail, jeux connus et clé publique des tokens.
/// Les valeurs de départ viennent de la section "Storage" des paramètres.
/// </summary>
public class Storage(IConfiguration configuration)
{
    /// <summary>
    /// Dossier local où les jeux sont installés (le serveur central peut le changer).
    /// </summary>
    public string LocalGamesDir { get; set; } = configuration["Storage:LocalGamesDir"];

    /// <summary>
    /// Dossier local des ressources (cover, logo, screenshots) des jeux ajoutés.
    /// </summary>
    public string LocalResourcesDir { get; } = configuration["Storage:LocalResourcesDir"];

    /// <summary>
    /// Dossier distant (SFTP) des archives .7z des jeux.
    /// </summary>
    public string CompressedGamesDir { get; } = configuration["Storage:CompressedGamesDir"];

    /// <summary>
    /// Clé publique P-521 qui signe les tokens des utilisateurs.
    /// </summary>
    public EcdsaPublicKey EcdsaPublicKey { get; } =
        configuration.GetSection("Storage:EcdsaPublicKey").Get<EcdsaPublicKey>();

    /// <summary>
    /// Jeux connus, par slug de dossier.
    /// </summary>
    public ConcurrentDictionary<string, InstallableGame> Games { get; } = new();

    /// <summary>
    /// Remplace les jeux connus par ceux de la liste.
    /// </summary>
    public void ReplaceAll(IEnumerable<InstallableGame> games)
    {
        var list = games.ToList();
        foreach (var slug in Games.Keys.Except(list.Select(g => g.FolderSlug)))
        {
            Games.TryRemove(slug, out _);
        }

        foreach (var game in list)
        {
            Games[game.FolderSlug] = game;
        }
    }
}
