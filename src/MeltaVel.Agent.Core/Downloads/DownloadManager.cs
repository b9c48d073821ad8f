using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.Core.Downloads;

/// <summary>
/// Runs each enqueued download with the provider of its DownloadType, one DownloadStatus per game slug.
/// </summary>
public class DownloadManager(IEnumerable<IDownloadProvider> providers, ILogger<DownloadManager> logger) : IDownloadManager
{
    private sealed record Entry(DownloadStatus Status, CancellationTokenSource Cts, Task Run);

    private readonly ConcurrentDictionary<string, Entry> _downloads = new(StringComparer.OrdinalIgnoreCase);

    private static bool IsFinished(DownloadStatus s) => s.IsCompleted || s.IsCanceled || s.Error is not null;

    public void Enqueue(DownloadRequest request)
    {
        var provider = providers.FirstOrDefault(p => p.Type == request.DownloadType)
                       ?? throw new InvalidOperationException($"Aucun fournisseur pour {request.DownloadType}");
        lock (_downloads)
        {
            // Un jeu déjà en cours n'est pas relancé ; un jeu terminé, annulé ou en erreur repart (reprise).
            if (_downloads.TryGetValue(request.GameSlug, out var current) && !IsFinished(current.Status))
            {
                logger.LogWarning("Le téléchargement de {Game} est déjà en cours", request.GameSlug);
                return;
            }
            var status = new DownloadStatus { GameSlug = request.GameSlug };
            var cts = new CancellationTokenSource();
            _downloads[request.GameSlug] = new Entry(status, cts, Task.Run(() => RunAsync(provider, request, status, cts.Token)));
        }
    }

    private async Task RunAsync(IDownloadProvider provider, DownloadRequest request, DownloadStatus status, CancellationToken token)
    {
        try
        {
            logger.LogInformation("Téléchargement de {Game} ({Type})", request.GameSlug, provider.Type);
            await provider.DownloadAsync(request, status, token);
            // Le fournisseur HTTP pose lui-même IsCompleted après l'extraction, car il rend aussi la main
            // sans exception sur un téléchargement annulé ou en erreur ; les autres ont fini quand
            // DownloadAsync rend la main.
            if (provider.Type != DownloadType.Http) status.IsCompleted = true;
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            status.IsCanceled = true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erreur lors du téléchargement de {Game}", request.GameSlug);
            status.Error = ex.Message;
        }
    }

    public async Task CancelAsync(string gameSlug)
    {
        if (!_downloads.TryGetValue(gameSlug, out var entry)) return;
        await entry.Cts.CancelAsync();
        await entry.Run;
    }

    public void Remove(string gameSlug)
    {
        if (_downloads.TryRemove(gameSlug, out var entry)) entry.Cts.Cancel();
    }

    public DownloadStatus GetStatus(string gameSlug) => _downloads.TryGetValue(gameSlug, out var entry) ? entry.Status : null!;

    public IEnumerable<DownloadStatus> GetAllStatuses() => _downloads.Values.Select(e => e.Status).ToList();

    public async Task WaitUntilFinishedAsync(string gameSlug, TimeSpan? timeout = null)
    {
        var status = GetStatus(gameSlug) ?? throw new KeyNotFoundException($"Aucun téléchargement pour {gameSlug}");
        var deadline = timeout is null ? DateTime.MaxValue : DateTime.UtcNow + timeout.Value;
        while (!IsFinished(status))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Le téléchargement de {gameSlug} n'est pas fini");
            await Task.Delay(100);
        }
    }
}
