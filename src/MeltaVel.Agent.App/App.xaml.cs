using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using MeltaVel.Agent.App.Logging;
using MeltaVel.Agent.App.Updater;
using MeltaVel.Agent.App.ViewModels;
using MeltaVel.Agent.App.Views;
using MeltaVel.Agent.Core;
using MeltaVel.Agent.Core.Host;
using MeltaVel.Core.Ascii;
using MeltaVel.Core.Certs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Velopack;

namespace MeltaVel.Agent.App;

/// <summary>
/// The agent's start: settings, logs (file and window), the start-up checks, then the window and the local API.
/// </summary>
public partial class App : Application
{
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Velopack's hooks, and the locator that every UpdateManager needs: before anything else.
        VelopackApp.Build().Run();
        base.OnStartup(e);
        // Set before the host is built, because UseSerilog() with no logger argument uses this
        // static Log.Logger. UiLogSink sends each line through the default messenger that
        // MainViewModel listens on.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "logs.txt"))
            .WriteTo.Sink(new UiLogSink(WeakReferenceMessenger.Default))
            .CreateLogger();

        _host = Host.CreateDefaultBuilder(e.Args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseSerilog()
            .ConfigureServices(services => services
                .AddSingleton<ApiHostService>()
                .AddSingleton<AppUpdater>()
                .AddSingleton<MainViewModel>()
                .AddSingleton<MainView>())
            .Build();
        var logger = _host.Services.GetRequiredService<ILogger<App>>();
        var updater = _host.Services.GetRequiredService<AppUpdater>();

        AsciiHelper.PrintLogo();
        if (!updater.IsRunningAsAdmin())
        {
            updater.RestartAsAdmin();
        }
        UrlProtocolRegistration.EnsureUrlProtocolRegistrationHKCR();
        CertificatesHelper.InstallRootCertificate();
        // A failed update check or download is only logged as a warning, and the window and the
        // API still start.
        try
        {
            var (update, manager) = await updater.CheckUpdates();
            if (update is not null && manager is not null)
            {
                await updater.DownloadAndApply(update, manager);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Vérification des mises à jour impossible");
        }

        // Resolving MainView builds MainViewModel, which subscribes to the service's start events,
        // so this must come before StartAsync.
        _host.Services.GetRequiredService<MainView>().Show();
        await _host.Services.GetRequiredService<ApiHostService>().StartAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Flushes the file sink so the last lines reach logs.txt.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
