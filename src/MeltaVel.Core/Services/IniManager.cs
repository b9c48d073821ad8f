/*
 * Reads and writes a game's game.ini as flat Key=Value lines. ReadGameIni trims each line, splits
 * it at its first '=', unquotes the value and maps the key case-insensitively onto an
 * InstallableGame. Unknown keys are dropped, and a repeated key keeps its last value. ConvertToIni
 * writes a fixed list of keys through Write. Write JSON-quotes any value that trimming or line
 * splitting would change, and Unquote reverses that on reading, so the two must stay in step for a
 * value to round-trip.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MeltaVel.Core.Models;

namespace MeltaVel.Core.Services;

/// <summary>
/// Lecture et écriture du game.ini d'un jeu : une section [Game] de lignes Clé=Valeur.
/// Une valeur sur plusieurs lignes, entourée de guillemets ou d'espaces s'écrit entre guillemets, échappée comme en JSON.
/// </summary>
public class IniManager
{
    private const string Section = "Game";

    /// <summary>
    /// Lit un game.ini depuis son texte, ou depuis le fichier <paramref name="source" /> si <paramref name="isFile" />.
    /// Les clés inconnues, les commentaires (; #) et les sections sont ignorés.
    /// </summary>
    public InstallableGame ReadGameIni(string source, bool isFile = false)
    {
        var text = isFile ? File.ReadAllText(source) : source;
        var game = new InstallableGame();

        // Each line is trimmed, so the '\r' of "\r\n" endings is dropped too.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            // Every section header is skipped, not only [Game], so keys from any section are read.
            if (line.Length == 0 || line[0] is ';' or '#' or '[') continue;

            // Only the first '=' splits, so "StartCommand=run.exe -a=1" gives the value "run.exe
            // -a=1".
            var separator = line.IndexOf('=');
            if (separator < 0) continue;

            var key = line[..separator].Trim();
            // The trim runs before Unquote, so a quoted value keeps its inner spaces: Title=" A "
            // reads as " A ".
            var value = Unquote(line[(separator + 1)..].Trim());

            switch (key.ToLowerInvariant())
            {
                case "title": game.Title = value; break;
                case "description": game.Description = value; break;
                case "folderslug": game.FolderSlug = value; break;
                case "startcommand": game.StartCommand = value; break;
                case "genres": game.Genres = value; break;
                case "gamemodes": game.GameModes = value; break;
                // Invalid or empty numbers become 0; the invariant culture makes "12.5" parse on
                // any machine.
                case "sizegb": game.SizeGb = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : 0; break;
                case "maxplayers": game.MaxPlayers = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var max) ? max : 0; break;
                case "mainprocessname": game.MainProcessName = value; break;
                case "usenotifications": game.UseNotifications = ReadBool(value); break;
                case "isfeatured": game.IsFeatured = ReadBool(value); break;
                case "dateadded": game.DateAdded = ReadDate(value); break;
                case "dateupdated": game.DateUpdated = ReadDate(value); break;
                case "cover": game.Cover = value; break;
                case "logo": game.Logo = value; break;
            }
        }

        return game;
    }

    /// <summary>
    /// Écrit le game.ini d'un jeu. Les screenshots n'y figurent pas : ils se lisent dans le dossier resources.
    /// </summary>
    public string ConvertToIni(InstallableGame game)
    {
        var sb = new StringBuilder();
        sb.Append('[').Append(Section).Append(']').Append('\n');
        Write(sb, "Title", game.Title);
        Write(sb, "Description", game.Description);
        Write(sb, "FolderSlug", game.FolderSlug);
        Write(sb, "StartCommand", game.StartCommand);
        Write(sb, "Genres", game.Genres);
        Write(sb, "GameModes", game.GameModes);
        // The "R" format writes a double that parses back to the same value.
        Write(sb, "SizeGb", game.SizeGb.ToString("R", CultureInfo.InvariantCulture));
        Write(sb, "MaxPlayers", game.MaxPlayers.ToString(CultureInfo.InvariantCulture));
        Write(sb, "MainProcessName", game.MainProcessName);
        Write(sb, "UseNotifications", game.UseNotifications ? "true" : "false");
        Write(sb, "IsFeatured", game.IsFeatured ? "true" : "false");
        // A null date is written as an empty value, which ReadDate turns back into null; "o" with
        // RoundtripKind keeps the DateTimeKind.
        Write(sb, "DateAdded", game.DateAdded?.ToString("o", CultureInfo.InvariantCulture));
        Write(sb, "DateUpdated", game.DateUpdated?.ToString("o", CultureInfo.InvariantCulture));
        Write(sb, "Cover", game.Cover);
        Write(sb, "Logo", game.Logo);
        return sb.ToString();
    }

    /// <summary>
    /// The relaxed encoder leaves non-ASCII letters readable but still escapes quotes, backslashes
    /// and control characters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static void Write(StringBuilder sb, string key, string? value)
    {
        value ??= "";
        // A value already wrapped in quotes is also encoded, since Unquote would otherwise strip
        // those quotes on reading. An empty or null value is written as "Key=".
        if (value.Contains('\n') || value.Contains('\r') || value != value.Trim() || value.StartsWith('"') && value.EndsWith('"'))
        {
            value = JsonSerializer.Serialize(value, JsonOptions);
        }

        sb.Append(key).Append('=').Append(value).Append('\n');
    }

    private static string Unquote(string value)
    {
        // A value shorter than two characters, or not quoted at both ends, is returned unchanged.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"') return value;
        try
        {
            return JsonSerializer.Deserialize<string>(value) ?? value;
        }
        catch (JsonException)
        {
            // Quoted text that is not a valid JSON string is kept as written, quotes included.
            return value;
        }
    }

    /// <summary>
    /// Gives true for "1" or any casing of "true"; anything else, including "yes", gives false.
    /// </summary>
    private static bool ReadBool(string value) => value == "1" || bool.TryParse(value, out var b) && b;

    private static DateTime? ReadDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) ? date : null;
}
