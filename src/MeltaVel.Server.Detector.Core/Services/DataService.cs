/*
 * Reads monitored game server configurations from MySQL and stamps when each was last seen,
 * opening a new connection per call through Dapper. The connection string is chosen by environment
 * name, and database errors come back as InvalidOperationException with the original error as the
 * inner exception.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using MeltaVel.Server.Detector.Core.Models;

namespace MeltaVel.Server.Detector.Core.Services
{
    public class DataService
    {
        private readonly IConfiguration _configuration;

        public DataService(IConfiguration config)
        {
            _configuration = config;
        }

        /// <summary>
        /// An unset ASPNETCORE_ENVIRONMENT falls back to Production; the value names the connection
        /// string, so Development reads ConnectionStrings:Development.
        /// </summary>
        private static string Environment
        {
            get
            {
                return System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                    ?? "Production";
            }
        }

        private string ConnectionString
        {
            get
            {
                return _configuration.GetConnectionString(Environment)
                    ?? throw new InvalidOperationException($"Connection string '{Environment}' not found.");
            }
        }
        public async Task<IEnumerable<GameServer>> GetGameServerConfigs()
        {
            // ConnectionString is read outside the try, so a missing entry throws its own
            // InvalidOperationException without being wrapped.
            using var con = new MySqlConnection(ConnectionString);

            try
            {
                return await con.QueryAsync<GameServer>(
                    "SELECT * FROM game_server WHERE monitor = 1"
                );
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Erreur lors de la récupération des configurations des serveurs de jeux.", ex);
            }
        }

        public async Task<bool> UpdateLastDetection(string gameSlug, uint port)
        {
            using var con = new MySqlConnection(ConnectionString);

            try
            {
                // Both port and slug must match; true means at least one row changed, and the
                // timestamp uses the server's local time.
                var rows = await con.ExecuteAsync(
                    "UPDATE game_server SET last_detection_at = @Now WHERE port = @Port AND game_slug = @GameSlug",
                    new { Now = DateTime.Now, Port = port, GameSlug = gameSlug }
                );

                return rows > 0;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Erreur lors de la mise à jour du last_detection_at pour le port {port}.", ex);
            }
        }
    }
}
