using System.Collections.Concurrent;
using MeltaVel.Core.Hubs;
using MeltaVel.Core.Processes;
using Microsoft.AspNetCore.SignalR;

namespace MeltaVel.Core.Performances;

/// <summary>
/// Envoie chaque seconde à une connexion de l'AgentHub l'utilisation processeur et mémoire de la machine
/// ("PerformanceInfos"), jusqu'à StopTask ou la fin de la connexion.
/// </summary>
public class PerformanceTaskManager(IHubContext<AgentHub> agentHub, ILogger<PerformanceTaskManager> logger) : IPerformanceTaskManager
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _tasks = new();

    public void StartTask(string connectionId, CancellationToken cancellationToken)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Une seule tâche par connexion : un second démarrage ne fait rien.
        if (!_tasks.TryAdd(connectionId, cts))
        {
            cts.Dispose();
            return;
        }

        var token = cts.Token;
        _ = Task.Run(() => RunAsync(connectionId, cts, token));
    }

    public void StopTask(string connectionId)
    {
        if (_tasks.TryRemove(connectionId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private async Task RunAsync(string connectionId, CancellationTokenSource cts, CancellationToken token)
    {
        try
        {
            var usage = new MachineUsage();
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(token))
            {
                await agentHub.Clients.Client(connectionId).SendAsync("PerformanceInfos", usage.Read(), token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erreur du monitoring des performances pour {ConnectionId}", connectionId);
        }
        finally
        {
            // Arrêtée par la fin de la connexion : StopTask ne la libérera pas.
            if (_tasks.TryRemove(KeyValuePair.Create(connectionId, cts)))
            {
                cts.Dispose();
            }
        }
    }
}
