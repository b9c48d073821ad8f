namespace MeltaVel.Core.Models;

/// <summary>
/// Un jeu tel que décrit par son game.ini.
/// </summary>
public class InstallableGame
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string FolderSlug { get; set; } = "";
    public string StartCommand { get; set; } = "";
    public string Genres { get; set; } = "";
    public string GameModes { get; set; } = "";
    public double SizeGb { get; set; }
    public int MaxPlayers { get; set; }
    public string MainProcessName { get; set; } = "";
    public bool UseNotifications { get; set; }
    public bool IsFeatured { get; set; }
    public DateTime? DateAdded { get; set; }
    public DateTime? DateUpdated { get; set; }

    /// <summary>
    /// Noms des fichiers d'images dans le dossier resources du jeu.
    /// </summary>
    public string Cover { get; set; } = "";
    public string Logo { get; set; } = "";
    public List<string> Screenshots { get; set; } = new();

    /// <summary>
    /// Une archive .7z du jeu existe sur le serveur.
    /// </summary>
    public bool IsCompressedAvailable { get; set; }

    public bool IsInstalled { get; set; }
}
