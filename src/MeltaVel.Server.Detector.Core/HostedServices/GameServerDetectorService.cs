/*
 * Runs a background loop that, once a minute, scans for game servers through GameServerDetector
 * and posts the full list. For each detected TCP server whose slug contains "rust", it then asks
 * IRConService for status and players and posts a combined RConServer. StartAsync first
 * initializes the detector from the ServerBaseUrl and ApiKey settings. A missing setting is
 * logged, not rethrown, and the loop starts anyway. StopAsync cancels the loop's token source and
 * hands back the loop task; Dispose releases that source.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MeltaVel.Server.Detector.Core.Models;
using MeltaVel.Server.Detector.Core.Services;

namespace MeltaVel.Server.Detector.Core.HostedServices;

public class GameServerDetectorService : IHostedService, IDisposable
{
    private readonly GameServerDetector _detector;
    private readonly IRConService _rcon;
    private readonly ILogger<GameServerDetectorService> _logger;
    private readonly IConfiguration _config;
    private CancellationTokenSource? _cts;
    private Task? _backgroundTask;

    public GameServerDetectorService(
        GameServerDetector detector,
        IRConService rcon,
        ILogger<GameServerDetectorService> logger,
        IConfiguration config)
    {
        _detector = detector;
        _rcon = rcon;
        _logger = logger;
        _config = config;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var serverUrl = _config["ServerBaseUrl"] 
                            ?? throw new InvalidOperationException("ServerBaseUrl not configured");

            var apiKey = _config["ApiKey"] ?? throw new InvalidOperationException("ApiKey not configured");
            
            _detector.Initialize(serverUrl, apiKey);
            _logger.LogInformation("GameServerDetector initialized with server URL: {ServerUrl}", serverUrl);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize GameServerDetector");
        }
        
        // Linking to the host's token means either that token or the Cancel in StopAsync ends the
        // loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Task.Run lets StartAsync return at once; the task is kept so StopAsync can hand it to
        // the host to await.
        _backgroundTask = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken token)
    {
        _logger.LogInformation("Service de détection des serveurs de jeux démarré.");

        while (!token.IsCancellationRequested)
        {
            // An exception anywhere in a cycle, including from one Rust server's RCON query, skips
            // the rest of that cycle and is only logged; the loop resumes after the delay.
            try
            {
                // 🔍 1. Scan + envoi détection globale
                var servers = await _detector.ScanAsync();
                _logger.LogInformation("{Count} serveurs détectés.", servers.Count);
                await _detector.PostDetectedServersAsync(servers);

                // 🎯 2. Interroger RCON uniquement pour les serveurs Rust
                foreach (var server in servers.Where(x =>
                             x.Type == "tcp" && x.GameSlug.Contains("rust")))
                {
                    // These calls take no server argument, so every matching server in a cycle
                    // gets whatever IRConService reports, fetched again for each server.
                    var status = await _rcon.GetStatusAsync();       // réponse typée
                    var playerList = await _rcon.GetPlayerListAsync(); // réponse typée

                    // A null status gives MaxPlayers 0 and a null player list gives an empty list,
                    // so logging and posting always have values; Name simply repeats the slug.
                    var rconServer = new RConServer
                    {
                        GameSlug = server.GameSlug,
                        Name = server.GameSlug,
                        MaxPlayers = status?.MaxPlayers ?? 0,
                        Players = playerList?.Players.Select(p => new RConnectedPlayer
                        {
                            Name = p.DisplayName,
                            SteamId = p.SteamID,
                            ConnectedTime = p.ConnectedTime
                        }).ToList() ?? new()
                    };
                    _logger.LogInformation("{Game} → {Players}/{Max} joueurs connectés",
                        server.GameSlug, rconServer.Players.Count, rconServer.MaxPlayers);
                    
                    await _detector.PostServerInfoAsync(rconServer);
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur pendant le scan des serveurs.");
            }

            // Cancellation during the delay ends the wait; the loop condition then stops the loop.
            try { await Task.Delay(TimeSpan.FromMinutes(1), token); }
            catch (OperationCanceledException) { }
        }

        _logger.LogInformation("Service de détection arrêté.");
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Both fields are null if StartAsync never ran, and stopping then completes at once.
        _cts?.Cancel();
        // The host waits for the loop to reach its cancelled delay or loop check; a scan already
        // in progress is not given the token and runs to completion.
        return _backgroundTask ?? Task.CompletedTask;
    }

    public void Dispose()
    {
        _cts?.Dispose();
    }
}
