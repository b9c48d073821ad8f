using MeltaVel.Agent.Core.Downloads;
using MeltaVel.Agent.Core.Downloads.Providers;
using MeltaVel.Agent.Core.Files;
using MeltaVel.Agent.Core.Hardware;
using MeltaVel.Agent.Core.SignalR;
using MeltaVel.Core;
using MeltaVel.Core.GameManagers;
using MeltaVel.Core.Helpers;
using MeltaVel.Core.HostedServices;
using MeltaVel.Core.Hubs;
using MeltaVel.Core.Models;
using MeltaVel.Core.Performances;
using MeltaVel.Core.Processes;
using MeltaVel.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace MeltaVel.Agent.Core.Host;

/// <summary>
/// L'API locale de l'agent : ses contrôleurs, l'AgentHub du launcher web, la connexion au serveur central et
/// les services de jeux. La fenêtre la démarre, l'arrête et la redémarre ; ses logs passent par Serilog.
/// </summary>
public class ApiHostService(IConfiguration configuration)
{
    private WebApplication? _app;

    public event EventHandler? OnStarting;
    public event EventHandler? OnStarted;
    public event EventHandler? OnStopped;

    /// <summary>
    /// Services de l'API en cours, null quand elle est arrêtée.
    /// </summary>
    public IServiceProvider? Services => _app?.Services;

    public async Task StartAsync()
    {
        OnStarting?.Invoke(this, EventArgs.Empty);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddConfiguration(configuration);
        builder.WebHost.UseUrls(configuration["LocalUrl"]!);
        builder.Host.UseSerilog();

        var services = builder.Services;
        services.AddControllers().AddApplicationPart(typeof(ApiHostService).Assembly);
        services.AddSignalR();

        services.AddSingleton<Storage>();
        services.AddSingleton<AgentStorage>();
        services.Configure<FtpConfiguration>(builder.Configuration.GetSection("Ftp"));
        services.AddSingleton<ProcessHelper>();
        services.AddSingleton<UsernameConfigsService>();
        services.AddSingleton<IniManager>();
        services.AddSingleton<GamesCacheService>();
        services.AddSingleton<GamesManagerFtp>();
        services.AddSingleton<IHardwareInfoService, HardwareInfoService>();
        services.AddSingleton<IPerformanceTaskManager, PerformanceTaskManager>();

        services.AddSingleton<IFileProvider, HttpFileProvider>();
        services.AddSingleton<IFileProvider, LocalFileProvider>();
        services.AddSingleton<FileService>();
        services.AddSingleton<IDownloadPersistence, DownloadPersistence>();
        services.AddSingleton<IDownloadProvider, HttpDownloadProvider>();
        services.AddSingleton<IDownloadProvider, SftpDownloadProvider>();
        services.AddSingleton<IDownloadManager, DownloadManager>();

        services.AddSingleton(sp => new HubConnectionBuilder()
            .WithUrl(configuration["ServerWSS"]!)
            .WithAutomaticReconnect(new InfiniteRetryPolicy(sp.GetRequiredService<ILogger<InfiniteRetryPolicy>>()))
            .Build());
        services.AddSingleton<SignalrAgentToServer>();
        services.AddHostedService<SignalRClientService>();
        services.AddHostedService<GamesWarmupHostedService>();

        var app = builder.Build();
        app.MapControllers();
        app.MapHub<AgentHub>("/agentHub");

        await app.StartAsync();
        _app = app;
        OnStarted?.Invoke(this, EventArgs.Empty);
    }

    public async Task StopAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }

        OnStopped?.Invoke(this, EventArgs.Empty);
    }

    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }
}
