namespace MeltaVel.Core.Models;

/// <summary>
/// Jeu à ajouter sur le serveur. Cover, Logo et Screenshots associent un nom de fichier à son contenu en base64
/// (ou data URL).
/// </summary>
public class AddGameModel
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string FolderSlug { get; set; } = "";
    public string StartCommand { get; set; } = "";
    public string Genres { get; set; } = "";
    public string GameModes { get; set; } = "";
    public double Size { get; set; }
    public int MaxPlayers { get; set; }
    public string MainProcessName { get; set; } = "";
    public bool UseNotifications { get; set; }
    public bool IsFeatured { get; set; }
    public DateTime? DateAdded { get; set; }
    public DateTime? DateUpdated { get; set; }
    public Dictionary<string, string> Cover { get; set; } = new();
    public Dictionary<string, string> Logo { get; set; } = new();
    public Dictionary<string, string> Screenshots { get; set; } = new();
}
