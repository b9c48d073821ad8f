namespace MeltaVel.Core.Models;

/// <summary>
/// Accès au serveur SFTP des jeux (section "Ftp" des paramètres).
/// </summary>
public class FtpConfiguration
{
    public string Host { get; set; }

    public int Port { get; set; }

    public string User { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// Dossier distant qui contient un dossier par jeu.
    /// </summary>
    public string GamesDir { get; set; }
}
