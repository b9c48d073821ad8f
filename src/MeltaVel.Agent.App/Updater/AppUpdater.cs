/*
 * Checks the update feed at Const.UpdateUrl with Velopack, then downloads and applies a found
 * release and restarts the app. CheckUpdates returns the found update together with the manager
 * that found it, and DownloadAndApply takes that same pair. The other two methods check for
 * Windows administrator rights and relaunch the app elevated.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

using Microsoft.Extensions.Logging;

using MeltaVel.Agent.Core;

using Velopack;

namespace MeltaVel.Agent.App.Updater;

public class AppUpdater(ILogger<AppUpdater> logger)
{
    public async Task<(UpdateInfo?, UpdateManager?)> CheckUpdates()
    {
        logger.LogInformation("Vérification des mises à jour...");
        var mgr = new UpdateManager(Const.UpdateUrl);

        var update = await mgr.CheckForUpdatesAsync();

        // When no newer release exists, both tuple items are null.
        if (update is null)
        {
            return (null, null);
        }

        return (update, mgr);
    }

    public async Task DownloadAndApply(UpdateInfo newVersion, UpdateManager um)
    {
        logger.LogInformation("Nouvelle version détectée : {version}", newVersion.ToString());
        logger.LogInformation("Version actuelle : {version}", um.CurrentVersion.ToString());
        logger.LogInformation("Téléchargement de la nouvelle version...");

        await um.DownloadUpdatesAsync(newVersion);

        logger.LogInformation("Téléchargement terminé, application de la mise à jour et redémarrage...");
        // Runs only after the download completes, because Velopack applies the files already
        // downloaded.
        um.ApplyUpdatesAndRestart(newVersion);
    }

    internal bool IsRunningAsAdmin()
    {
        logger.LogInformation("Vérification des privilèges d'exécution de l'application...");
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        var res = principal.IsInRole(WindowsBuiltInRole.Administrator);

        logger.LogInformation("L'application tourne en mode administrateur : {result}", res);
        return res;
    }

    internal void RestartAsAdmin()
    {
        // The path of this assembly, with .dll swapped for .exe, names the executable to relaunch.
        var path = Assembly.GetExecutingAssembly().Location;
        var startInfo = new ProcessStartInfo
        {
            FileName = path?.Replace(".dll", ".exe"),
            UseShellExecute = true,
            Verb = "runas"
        };

        try
        {
            // The "runas" verb with shell execute makes Windows ask for elevation. The process
            // exits only when Start returns without throwing, so a refused prompt leaves the
            // current instance running.
            Process.Start(startInfo);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
        }
    }
}
