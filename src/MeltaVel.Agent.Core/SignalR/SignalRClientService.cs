/*
 * Keeps the agent's hub connection alive in a hosted background loop and reports hardware spec
 * changes to the server. Every five seconds the loop asks SignalrAgentToServer to start the
 * connection; on the first success after a disconnect, and on each automatic reconnection, it
 * launches a spec check in the background. The check hashes the current specs, compares the hash
 * with the one saved in specs.txt under the local app data folder, and then either pushes the
 * specs or asks the server whether its stored hash differs. A semaphore keeps checks from
 * overlapping.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MeltaVel.Agent.Core.Files;
using MeltaVel.Agent.Core.Hardware;
using MeltaVel.Core.Models;

namespace MeltaVel.Agent.Core.SignalR;

public class SignalRClientService(
    SignalrAgentToServer agentToServer,
    IConfiguration config,
    AgentStorage agentStorage,
    FileService fileService,
    IHardwareInfoService hw,
    ILogger<SignalRClientService> logger) : BackgroundService
{
    
    /// <summary>
    /// Allows one spec check at a time, so checks launched by the loop and by the Reconnected
    /// handler cannot race on specs.txt or send twice.
    /// </summary>
    private readonly SemaphoreSlim _specsHashLock = new(1, 1);
    /// <summary>
    /// Last state this loop logged, so the connected and disconnected messages appear once per
    /// transition instead of every five seconds.
    /// </summary>
    private HubConnectionState _lastConnectionState = HubConnectionState.Disconnected;
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Démarrage du service de connexion SignalR Agent -> Server...");

        // The connection's own reconnections do not pass through the loop below: check the specs there too.
        agentToServer.Connection.Reconnected += connectionId =>
        {
            // The handler returns at once; the check logs its own errors.
            _ = Task.Run(() => CheckForMachineSpecsChange(stoppingToken), stoppingToken);
            return Task.CompletedTask;
        };

        //initiate connection
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await agentToServer.StartAsync(stoppingToken);

                // StartAsync catches its own start failures, so success is read from the
                // connection state rather than from an exception.
                if (_lastConnectionState != HubConnectionState.Connected && agentToServer.Connection.State == HubConnectionState.Connected)
                {
                    logger.LogInformation("Connexion SignalR rétablie.");
                    _lastConnectionState = HubConnectionState.Connected;
                    // Check for machine specs change on (re)connection
                    _ = Task.Run(() => CheckForMachineSpecsChange(stoppingToken), stoppingToken);
                }
            }
            catch (Exception)
            {
                if (_lastConnectionState != HubConnectionState.Disconnected)
                {
                    logger.LogError("Reconnexion au serveur SignalR en cours... {url}", config["ServerWSS"]);
                    _lastConnectionState = HubConnectionState.Disconnected;
                }
            }

            // Also runs after a successful connect, so the loop keeps polling; a cancelled token
            // throws here and ends the service.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }

    private async Task<bool> CheckForMachineSpecsChange(CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait never reaches the finally and
        // releases a slot it never took.
        await _specsHashLock.WaitAsync(ct);
        try
        {
            var specs = await hw.GetAsync(enrichWithLibreHardwareMonitor: false);     
            var newHash = MachineSpecs.GetMd5Hash(specs);
            
            var localAppData = Const.BelneBexLocalAppDataDir;
            Directory.CreateDirectory(localAppData);
            var hashFile = Path.Combine(localAppData, "specs.txt");

            string? oldHash = null;
            if (File.Exists(hashFile))
            {
                // An unreadable file is treated like a missing one, leaving oldHash null so the
                // specs count as changed.
                try { oldHash = (await File.ReadAllTextAsync(hashFile, ct)).Trim(); }
                catch { oldHash = null; }
            }

            var specsChanged = !string.Equals(oldHash, newHash, StringComparison.OrdinalIgnoreCase);
            if (specsChanged)
            {
                // Writing to a temporary file and then moving it over specs.txt means an
                // interrupted write leaves the old file rather than a truncated one.
                var tmp = hashFile + ".tmp";
                await File.WriteAllTextAsync(tmp, newHash, ct);
                File.Move(tmp, hashFile, overwrite: true);
                    
                // The hash is saved even when offline; the specs are then not sent now, and the
                // next check takes the else branch and relies on the server's answer.
                if (agentToServer.Connection?.State == HubConnectionState.Connected)
                {
                    await agentToServer.Connection.InvokeAsync("MachineSpecsChanged", specs, ct);
                }

                return true;
            }
            else
            {
                // Verify with server and send new specs if needed
                if (agentToServer.Connection?.State == HubConnectionState.Connected)
                {
                    // The server compares this hash with what it holds; true means it wants the
                    // full specs.
                    var changed = await agentToServer.Connection.InvokeAsync<bool>("HasMachineSpecsChanged", newHash, ct);
                    if (changed)
                    {
                        await agentToServer.Connection.InvokeAsync("MachineSpecsChanged", specs, ct);
                        return true;
                    }
                }

                return false;
            }
        }
        catch (Exception ex)
        {
            // Failures after acquiring, hub errors and cancellation included, are logged and give
            // false; both callers here discard the result.
            logger?.LogError(ex, "CheckForMachineSpecsChange failed.");
            return false;
        }
        finally
        {
            _specsHashLock.Release();
        }
    }
}
