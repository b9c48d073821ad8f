/*
 * Backs the agent's main window. It mirrors the local API host's lifecycle events into observable
 * status flags and collects log messages for display. It polls a token file until a user name can
 * be read, and it checks for, downloads and applies Velopack updates. The constructor wires the
 * host events and starts two background loops that share one cancellation token: the login wait
 * and an update check every five minutes, which downloads but does not restart. Manual checks and
 * RestartWithUpdates stop the API before ApplyUpdatesAndRestart, and RestartWithUpdates relies on
 * _newVersion having been set by an earlier check.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeltaVel.Agent.App.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using MeltaVel.Agent.Core;
using MeltaVel.Agent.Core.Host;
using Velopack;
using Velopack.Sources;
using Microsoft.Extensions.Hosting;
using System.Security.Claims;

namespace MeltaVel.Agent.App.ViewModels;

public partial class MainViewModel : ObservableRecipient, IRecipient<LogMessage>
{
    [ObservableProperty]
    private ObservableCollection<LogMessage> logs = [];

    [ObservableProperty]
    private bool isUpdating;

    [ObservableProperty]
    private int updateProgress;

    [ObservableProperty]
    private string status = "Démarrage de l'API Agent...";

    [ObservableProperty]
    private string appVersion;
    
    [ObservableProperty]
    private bool showRingProgress;

    [ObservableProperty]
    private bool isApiRunning;

    [ObservableProperty]
    private bool isApiStarting = true;
    
    [ObservableProperty]
    private string? userDisplayName;
    
    [ObservableProperty]
    private bool newUpdateAvailable;

    /// <summary>
    /// Holds the result of the latest CheckForUpdates call. It is null when that check found
    /// nothing, and RestartWithUpdates reads it.
    /// </summary>
    private UpdateInfo? _newVersion;
    private readonly UpdateManager _um;
    private readonly CancellationTokenSource _cts;
    private readonly IConfiguration _config;
    private readonly ApiHostService _apiHostService;
    private readonly ILogger<MainViewModel> _logger;

    public MainViewModel(IConfiguration config, ApiHostService apiHostService, ILogger<MainViewModel> logger)
    {
        // Setting IsActive registers this recipient with the messenger so that Receive gets
        // LogMessage instances.
        IsActive = true;

        _config = config;
        _apiHostService = apiHostService;
        _logger = logger;
        _um = new UpdateManager(Const.UpdateUrl);
        
        // Each host event sets IsApiRunning, IsApiStarting and ShowRingProgress together, so the
        // window shows one consistent state: started, starting or stopped.
        apiHostService.OnStarted += (o, e) =>
        {
            IsApiRunning = true;
            IsApiStarting = false;
            ShowRingProgress = false;
            Status = "API Agent démarrée";
        };
        apiHostService.OnStarting += (o, e) =>
        {
            IsApiRunning = false;
            IsApiStarting = true;
            ShowRingProgress = true;
            Status = "API Agent en cours de démarrage";
        };
        apiHostService.OnStopped += (o, e) =>
        {
            IsApiRunning = false;
            IsApiStarting = false;
            ShowRingProgress = false;
            Status = "API Agent arrêtée";
        };
        
        // CurrentVersion is meaningful only when the app runs from a Velopack install; otherwise a
        // fixed label is shown.
        AppVersion = _um.IsInstalled ? _um.CurrentVersion?.ToString() : "Aucune version installée";

        _cts = new CancellationTokenSource();
        // Neither loop is awaited, so the constructor returns at once. Both loops stop when _cts
        // is cancelled.
        WaitForUserLogin(_cts.Token).ConfigureAwait(false);
        StartAutomaticUpdatesCheck(_cts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The delay comes before each check, so the first check runs five minutes after startup.
    /// Passing false means a found update is downloaded and announced but installed only at the
    /// next restart.
    /// </summary>
    private async Task StartAutomaticUpdatesCheck(CancellationToken token)
    {
        while (!token.IsCancellationRequested) // Vérifie toutes les 5 minutes
        {
            await Task.Delay(TimeSpan.FromMinutes(5), token);
            await CheckForUpdates(_cts.Token, false);
        }
    }
    
    
    /// <summary>
    /// Messages can arrive from any logging thread, so the add is dispatched to the UI thread that
    /// owns the bound collection. With no current Application the message is dropped.
    /// </summary>
    public void Receive(LogMessage message)
    {
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            Logs.Add(message);
        });
    }
    
    public async Task StartApi()
    {
        IsApiStarting = true;
        await _apiHostService.StartAsync();
        IsApiRunning = true;
        IsApiStarting = false;
    }

    public async Task StopApi()
    {
        // StopAsync runs on a thread-pool thread, so the UI stays responsive while the ring
        // progress shows.
        ShowRingProgress = true;
        await Task.Run(async () =>
        {
            await _apiHostService.StopAsync();
        });
        IsApiRunning = false;
        ShowRingProgress = false;
    }

    public async Task RestartApi()
    {
        ShowRingProgress = true;
        IsApiStarting = true;
        await Task.Run(async () =>
        {
            await _apiHostService.RestartAsync();
        });
        IsApiRunning = true;
        IsApiStarting = false;
        ShowRingProgress = false;
    }

    public void OpenLauncher()
    {
        // Opens LocalUrl plus the authenticate path, which redirects to LauncherUrl, so both keys
        // must be set.
        if (string.IsNullOrEmpty(_config["LauncherUrl"]) || string.IsNullOrEmpty(_config["LocalUrl"]))
        {
            throw new Exception("Le chemin du launcher n'est pas configuré.");
        }
        new Process
        {
            // UseShellExecute lets the operating system open the URL in the default browser.
            StartInfo = new ProcessStartInfo(_config["LocalUrl"] + "/api/Local/Authenticate") { UseShellExecute = true }
        }.Start();
    }
    public void OpenLogs()
    {
        // Expects the file in a logs folder next to the executable; if it is absent, only a
        // warning is logged.
        var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "logs.txt");
        if (File.Exists(logPath))
        {
            new Process
            {
                StartInfo = new ProcessStartInfo(logPath) { UseShellExecute = true }
            }.Start();
            return;
        }
        _logger.LogWarning("Le fichier de logs n'existe pas.");
    }

    public async Task CheckForUpdates(CancellationToken token, bool restart = true)
    {
        // Outside a Velopack install there is nothing to check, so the method returns before
        // touching IsUpdating.
        if(_um.IsInstalled == false){
            Status = "Aucune version installée";
            return;
        }
        try
        {
            IsUpdating = true;
      
            _newVersion = await _um.CheckForUpdatesAsync();
            if (_newVersion == null)
            {
                Status = "Aucune mise à jour disponible";
                IsUpdating = false;
                return;
            }
            UpdateProgress = 0;
            IsUpdating = true;
            Status = "Téléchargement de la mise à jour (v" + _newVersion.TargetFullRelease.Version.ToFullString() + ")";
            // The callback writes Velopack's download percentage into UpdateProgress for the
            // progress display.
            await _um.DownloadUpdatesAsync(_newVersion, p => UpdateProgress = p, token);

            // With restart false, as in the periodic check, the update stays downloaded and
            // NewUpdateAvailable lets the user trigger RestartWithUpdates later.
            if (!restart)
            {
                Status = "La mise à jour v"+ _newVersion.TargetFullRelease.Version .ToFullString() + " sera installée après le redémarrage de l'agent.";
                NewUpdateAvailable = true;
                IsUpdating = false;
                return;
            }

            _logger.LogInformation("Téléchargement terminé. Arrêt de l'API...");
            // The API is stopped first because ApplyUpdatesAndRestart exits this process to
            // install the update.
            await StopApi();
            _logger.LogInformation("Application de la mise à jour et redémarrage...");
            _um.ApplyUpdatesAndRestart(_newVersion);
        }
        catch (Exception ex)
        {
            // A failure while checking, downloading or stopping is only logged and clears
            // IsUpdating; Status keeps its last text.
            _logger.LogError(ex,"Erreur lors de la vérification des mises à jour");
            IsUpdating = false;
        }
    }

    public async Task WaitForUserLogin(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Polls once a second; the loop ends only when the token file yields a name claim.
            if (File.Exists(Const.AuthDllPath))
            {
                // Reads the JWT without validating its signature; a token still being written or
                // malformed is read again a second later.
                JwtSecurityToken jwt;
                try { jwt = new JwtSecurityToken(File.ReadAllText(Const.AuthDllPath)); }
                catch (Exception)
                {
                    await Task.Delay(1000, cancellationToken);
                    continue;
                }
                // Only the name claim is used. A token without one is treated as not yet usable
                // and read again a second later.
                var name = jwt.Claims.FirstOrDefault(c => c.Type == "name");
                if (name == null)
                {
                    await Task.Delay(1000, cancellationToken);
                    continue;
                }
                UserDisplayName = name.Value;
                Status = "Connecté en tant que " + UserDisplayName;
                break;
            }
            Status = "Veuillez vous connecter à votre compte BELNEBEX";
            await Task.Delay(1000, cancellationToken);
        }
    }

    /// <summary>
    /// Each property returns a new RelayCommand on every read, and the async commands start their
    /// work without awaiting it.
    /// </summary>
    public IRelayCommand OpenLauncherCommand => new RelayCommand(OpenLauncher);
    public IRelayCommand OpenLogsCommand => new RelayCommand(OpenLogs);
    public IRelayCommand StartApiCommand => new RelayCommand(async () => await StartApi());
    public IRelayCommand StopApiCommand => new RelayCommand(async () => await StopApi());
    public IRelayCommand RestartApiCommand => new RelayCommand(async () => await RestartApi());
    public IRelayCommand CheckForUpdatesCommand => new RelayCommand(async () => await CheckForUpdates(_cts.Token));

    /// <summary>
    /// Uses the update found and downloaded by an earlier check, stopping the API before applying
    /// it and restarting.
    /// </summary>
    public IRelayCommand RestartWithUpdates => new RelayCommand(async () =>
    {
        if (_newVersion == null)
        {
            _logger.LogWarning("Aucune mise à jour disponible pour le redémarrage.");
            Status = "Aucune mise à jour disponible pour le redémarrage.";
            return;
        }

        await StopApi();
        _um.ApplyUpdatesAndRestart(_newVersion);
    });
    
    
}
