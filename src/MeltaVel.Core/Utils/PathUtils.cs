namespace MeltaVel.Core.Utils;

/// <summary>
/// Assemblage de chemins avec un séparateur choisi.
/// </summary>
public static class PathUtils
{
    /// <summary>
    /// Joint les parties avec <paramref name="separator" /> ("/" pour les chemins SFTP ; null pour le séparateur local),
    /// sans doubler les séparateurs aux jonctions. Une partie vide ou null laisse un séparateur final.
    /// </summary>
    public static string Combine(string? separator, params string?[] parts)
    {
        separator ??= Path.DirectorySeparatorChar.ToString();
        var result = parts.Length > 0 ? parts[0] ?? "" : "";
        foreach (var part in parts.Skip(1))
        {
            result = result.TrimEnd('/', '\\') + separator + (part ?? "").TrimStart('/', '\\');
        }

        return result;
    }
}
