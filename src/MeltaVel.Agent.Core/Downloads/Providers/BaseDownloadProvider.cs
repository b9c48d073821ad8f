/*
 * Base class for download providers. The constructor resolves shared services from the container
 * once, subclasses supply the download itself, and the class provides a post-install routine.
 * RunPostInstall runs four steps in order: a one-time setup script, writing the player's name into
 * the game's config, fetching game.ini over HTTPS, and deleting the archive beside the game
 * folder. Only the name step is wrapped in try/catch here.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MeltaVel.Agent.Core.Files;
using MeltaVel.Core.Helpers;
using MeltaVel.Core.Hubs;
using MeltaVel.Core.Models;
using MeltaVel.Core.Services;

namespace MeltaVel.Agent.Core.Downloads.Providers;

public abstract class BaseDownloadProvider : IDownloadProvider
{
    private readonly ILogger<BaseDownloadProvider> _logger;
    private readonly ProcessHelper _processHelper;
    private readonly AgentStorage _agentStorage;
    private readonly IHubContext<AgentHub> _agentHub;
    private readonly UsernameConfigsService _usernameConfigService;
    private readonly FileService _fileService;

    public abstract DownloadType Type { get; }

    /// <summary>
    /// GetRequiredService throws if any service is unregistered, so a missing dependency fails
    /// construction, not a later call.
    /// </summary>
    public BaseDownloadProvider(IServiceProvider serviceProvider)
    {
        _logger = serviceProvider.GetRequiredService<ILogger<BaseDownloadProvider>>();
        _processHelper = serviceProvider.GetRequiredService<ProcessHelper>();
        _agentStorage = serviceProvider.GetRequiredService<AgentStorage>();
        _agentHub = serviceProvider.GetRequiredService<IHubContext<AgentHub>>();
        _usernameConfigService = serviceProvider.GetRequiredService<UsernameConfigsService>();
        _fileService = serviceProvider.GetRequiredService<FileService>();
    }

    public abstract Task DownloadAsync(DownloadRequest request, DownloadStatus status, CancellationToken token);

    /// <summary>
    /// Virtual, so a provider may replace or extend the post-install sequence.
    /// </summary>
    public virtual async Task RunPostInstall(string gameSlug, string gameDir, CancellationToken token)
    {
        // 1) Exécution script setup + renommage
        var setupCmd = Path.Combine(gameDir, "game_setup.cmd");
        // After running, the script is renamed to .old so the next run skips it. Any existing .old
        // is deleted first because File.Move throws when the destination exists.
        if (File.Exists(setupCmd))
        {
            _logger.LogInformation("Exécution du script setup pour {Game}", gameSlug);
            await _processHelper.RunAsync(setupCmd, null, gameDir, null, token);

            var old = Path.ChangeExtension(setupCmd, ".old");
            if (File.Exists(old)) File.Delete(old);
            File.Move(setupCmd, old);
        }

        // 2) Mise à jour du pseudo dans le fichier de config
        string accountNameFile = "";
        try
        {
            // Matches on folder slug, ignoring case. If several entries match, the first one wins.
            var uname = _agentStorage.UsernameFileConfigs
                                     .FirstOrDefault(c => c.FolderSlug.Equals(gameSlug, StringComparison.CurrentCultureIgnoreCase));
            if (uname is null)
            {
                // Without a config, every hub client is notified and no name is written, but the
                // later steps still run.
                await _agentHub.Clients.All.SendAsync("NoGameConfig", gameSlug, token);
            }
            else
            {
                _logger.LogInformation("Configuration de nom d'utilisateur trouvée. Type : {x}", uname.ConfigType);

                // The path is stored before any write so the catch log can name the file. The
                // directory is created first because the writes below fail if the parent is
                // missing.
                accountNameFile = _usernameConfigService.EvaluateVariables(uname.Path, gameSlug);
                Directory.CreateDirectory(Path.GetDirectoryName(accountNameFile)!);

                switch (uname.ConfigType)
                {
                    case "SimpleFile":
                        await File.WriteAllTextAsync(accountNameFile, _agentStorage.Username, token);
                        break;

                    case "ReplaceInFile":
                        // Variable serves both as the search text and as the template. For
                        // example, with "name=%PLAYER_NAME%" and username "Bob", that text becomes
                        // "name=Bob". Any other ConfigType writes nothing.
                        var newLine = uname.Variable.Replace("%PLAYER_NAME%", _agentStorage.Username);
                        await _usernameConfigService.ReplaceInFileAsync(accountNameFile, uname.Variable, newLine);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour du pseudo dans le fichier de configuration {x}", accountNameFile);
        }

        // 3) Téléchargement du game.ini distant et écriture locale SAFE
        var localIniFile = Path.Combine(gameDir, "game.ini");
        var remoteIniUrl = "https://files.gamedepot.example/" + gameSlug + "/game.ini"; // https obligatoire

        var (ok, iniText) = await _fileService.TryReadTextAsync(FileTransferProtocol.Https, remoteIniUrl, token);
        // If the download fails, any existing local game.ini is left untouched and only logged.
        if (!ok || iniText is null)
        {
            _logger.LogWarning("Impossible de lire le game.ini pour {x} depuis {y}", gameSlug, remoteIniUrl);
            _logger.LogInformation("Vérification de l'existence du game.ini local dans {x}", localIniFile);
        }
        else
        {
            var wrote = await _fileService.WriteTextSafeAsync(FileTransferProtocol.Local, localIniFile, iniText, token);
            if (!wrote) _logger.LogWarning("Erreur lors de l'écriture de {x} dans {y}", gameSlug, localIniFile);
            else _logger.LogInformation("game.ini téléchargé depuis {x} et enregistré dans {y}", remoteIniUrl, localIniFile);
        }

        // 4) Nettoyage du .7z
        var targetArchive = Path.Combine(Directory.GetParent(gameDir)?.FullName!, $"{gameSlug}.7z");
        // The archive is expected next to the game folder. For example, gameDir C:\Games\foo gives
        // C:\Games\foo.7z.
        await _fileService.DeleteIfExistsAsync(FileTransferProtocol.Local, targetArchive, token);
    }
}
