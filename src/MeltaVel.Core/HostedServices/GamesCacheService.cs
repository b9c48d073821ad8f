using System.Text.Json;
using MeltaVel.Core.Models;

namespace MeltaVel.Core.HostedServices;

/// <summary>
/// Cache disque (JSON) de la liste des jeux, pour démarrer sans attendre le serveur SFTP.
/// Fichier : paramètre Storage:GamesCacheFile, sinon games-cache.json dans le dossier de données locales MeltaVel.
/// </summary>
public class GamesCacheService(ILogger<GamesCacheService> logger, IConfiguration configuration)
{
    private readonly string _file = configuration["Storage:GamesCacheFile"]
                                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "MeltaVel", "games-cache.json");

    /// <summary>
    /// Jeux du cache ; liste vide sans cache ou si le cache est illisible.
    /// </summary>
    public async Task<List<InstallableGame>> TryLoadAsync(CancellationToken token)
    {
        if (!File.Exists(_file)) return new List<InstallableGame>();

        try
        {
            await using var stream = File.OpenRead(_file);
            return await JsonSerializer.DeserializeAsync<List<InstallableGame>>(stream, cancellationToken: token)
                   ?? new List<InstallableGame>();
        }
        catch (JsonException e)
        {
            logger.LogWarning(e, "Cache des jeux illisible : {File}", _file);
            return new List<InstallableGame>();
        }
    }

    /// <summary>
    /// Écrit les jeux dans le cache (fichier temporaire puis remplacement).
    /// </summary>
    public async Task SaveAsync(List<InstallableGame> games, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        var temp = _file + ".tmp";
        await using (var stream = File.Create(temp))
        {
            await JsonSerializer.SerializeAsync(stream, games, cancellationToken: token);
        }

        File.Move(temp, _file, true);
        logger.LogInformation("Cache des jeux enregistré : {Count} jeux", games.Count);
    }
}
