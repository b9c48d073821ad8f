/*
 * Fills the shared game store at startup in two stages. First it loads any cached game list, so
 * the store is usable at once. Then it starts a background refresh from the FTP source, which
 * replaces the store's contents and writes the fresh list back to the cache. The refresh is not
 * awaited, so ExecuteAsync returns right after the cache stage.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MeltaVel.Core.GameManagers;
using MeltaVel.Core.Models;

namespace MeltaVel.Core.HostedServices
{
    public class GamesWarmupHostedService : BackgroundService
    {
        private readonly ILogger<GamesWarmupHostedService> _logger;
        private readonly Storage _storage;
        private readonly GamesCacheService _cache;
        private readonly GamesManagerFtp _ftp;

        public GamesWarmupHostedService(ILogger<GamesWarmupHostedService> logger, Storage storage, GamesCacheService cache, GamesManagerFtp ftp)
        {
            _logger = logger;
            _storage = storage;
            _cache = cache;
            _ftp = ftp;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // 1) Chargement depuis le cache => rapide au boot
            var cached = await _cache.TryLoadAsync(stoppingToken);
            if (cached.Count > 0)
            {
                _storage.ReplaceAll(cached);
                _logger.LogInformation("Boot à chaud depuis cache : {Count} jeux", cached.Count);
            }
            else
            {
                _logger.LogInformation("Aucun cache présent, le store sera vide jusqu'au premier refresh FTP.");
            }

            // 2) Lancement du refresh FTP
            _ = Task.Run(async () =>
            {
                try
                {
                    _logger.LogInformation("Chargement des jeux FTP (refresh)...");
                    var ftpGames = await _ftp.GetAllGames(null);
                    _storage.ReplaceAll(ftpGames);
                    _logger.LogInformation("Jeux FTP chargés: {Count}", ftpGames.Count);

                    // The save runs after ReplaceAll. If the cache write fails, the error is
                    // logged, the store still holds the fresh list, and the next boot loads the
                    // older cache.
                    await _cache.SaveAsync(ftpGames, stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erreur lors du chargement des jeux FTP (refresh)");
                }
            }, stoppingToken);
        }
    }
}
