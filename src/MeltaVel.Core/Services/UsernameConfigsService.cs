using System.Text;
using System.Text.RegularExpressions;

namespace MeltaVel.Core.Services;

/// <summary>
/// Écrit le pseudo du joueur dans le fichier de configuration d'un jeu, comme le dit sa UsernameFileConfig.
/// </summary>
public class UsernameConfigsService(ILogger<UsernameConfigsService> logger, Storage storage)
{
    private const string PlayerName = "%PLAYER_NAME%";
    private const string GameDir = "%GAME_DIR%";

    /// <summary>
    /// Remplace %GAME_DIR% par le dossier local du jeu, puis les variables d'environnement (%APPDATA%...).
    /// </summary>
    public string EvaluateVariables(string path, string gameSlug)
    {
        var gameDir = Path.Combine(storage.LocalGamesDir, gameSlug);
        var withGameDir = Regex.Replace(path, Regex.Escape(GameDir), _ => gameDir, RegexOptions.IgnoreCase);
        return Environment.ExpandEnvironmentVariables(withGameDir);
    }

    /// <summary>
    /// Remplace, dans <paramref name="file" />, chaque ligne de la forme <paramref name="variable" /> (où %PLAYER_NAME%
    /// tient la place de n'importe quel pseudo, y compris celui d'une installation précédente) par
    /// <paramref name="newValue" />. L'encodage du fichier est conservé.
    /// </summary>
    public async Task ReplaceInFileAsync(string file, string variable, string newValue)
    {
        string content;
        Encoding encoding;
        using (var reader = new StreamReader(file, new UTF8Encoding(false), true))
        {
            content = await reader.ReadToEndAsync();
            encoding = reader.CurrentEncoding;
        }

        var index = variable.IndexOf(PlayerName, StringComparison.Ordinal);
        var pattern = index < 0
            ? Regex.Escape(variable)
            : Regex.Escape(variable[..index])
              + (index + PlayerName.Length < variable.Length ? "[^\r\n]*?" : "[^\r\n]*")
              + Regex.Escape(variable[(index + PlayerName.Length)..]);

        var regex = new Regex(pattern);
        if (!regex.IsMatch(content))
        {
            logger.LogWarning("{Variable} introuvable dans {File}", variable, file);
            return;
        }

        await File.WriteAllTextAsync(file, regex.Replace(content, _ => newValue), encoding);
    }
}
