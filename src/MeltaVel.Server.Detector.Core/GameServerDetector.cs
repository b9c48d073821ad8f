/*
 * Finds which configured game servers are running on this machine and reports them to a remote
 * API. ScanAsync loads the monitored configurations, keeps those whose port has an active TCP or
 * UDP listener, and resolves the owning process by parsing netstat output in GetProcessByPort. It
 * records each hit in a port-keyed dictionary that the next scan prunes. Initialize must run
 * before either Post method; until then they log a warning and send nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MeltaVel.Server.Detector.Core.Models;
using MeltaVel.Server.Detector.Core.Services;

namespace MeltaVel.Server.Detector.Core
{
    public class GameServerDetector
    {
        /// <summary>
        /// StartTime, Uptime and MemoryMb stay null when reading them from the process throws, and
        /// Uptime is fixed at scan time rather than live.
        /// </summary>
        public record DetectedServer(
            string GameSlug,
            uint Port,
            string Type,
            string ProcessName,
            int Pid,
            DateTime? StartTime,      // Process start time
            TimeSpan? Uptime,         // Process uptime
            double? MemoryMb          // Current memory usage in MB
        );

        private ILogger<GameServerDetector> _logger;
        private DataService _data;
        /// <summary>
        /// Keyed by port, so at most one entry per port survives between scans; both getters copy
        /// its values into a new list.
        /// </summary>
        private readonly ConcurrentDictionary<uint, DetectedServer> _detectedServers;
        private HttpClient? _httpClient;
        private string _updateServerEndpoint = null!;
        private string _updateConnectedPlayersEndpoint = null!;

        public GameServerDetector(ILogger<GameServerDetector> logger, DataService data)
        {
            _logger = logger;
            _data = data;
            _detectedServers = new();
        }

        /// <summary>
        /// The list is taken at call time, so later scans do not change what a caller already
        /// holds.
        /// </summary>
        public IReadOnlyCollection<DetectedServer> CurrentServers => _detectedServers.Values.ToList().AsReadOnly();

        /// <summary>
        /// Each call builds a new client that sends the key as a default header on every request;
        /// TrimEnd makes a base URL with or without a trailing slash give the same endpoints.
        /// </summary>
        public void Initialize(string serverBaseUrl, string apiKey)
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("x-api-key", apiKey);
            _updateServerEndpoint = serverBaseUrl.TrimEnd('/') + "/api/server/UpdateAvailableServers";
            _updateConnectedPlayersEndpoint = serverBaseUrl.TrimEnd('/') + "/api/server/UpdateConnectedPlayers";
        }

        /// <summary>
        /// The whole list goes out as one JSON array; a failure status or a thrown exception is
        /// only logged, so the caller cannot tell the post failed.
        /// </summary>
        public async Task PostDetectedServersAsync(List<DetectedServer> servers)
        {
            if (_httpClient == null || string.IsNullOrEmpty(_updateServerEndpoint))
            {
                _logger.LogWarning("GameServerDetector not initialized, cannot post detected servers");
                return;
            }
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(servers), System.Text.Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(_updateServerEndpoint, content);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Posted {Count} detected servers to UpdateAvailableServers endpoint", servers.Count);
                }
                else
                {
                    _logger.LogWarning("Failed to post detected servers. Status: {StatusCode}", response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to post detected servers to UpdateAvailableServers endpoint");
            }
        }

        /// <summary>
        /// Scans active TCP and UDP listeners for the known game server ports.
        /// Adds discovered servers and removes ones that are no longer active.
        /// </summary>
        public async Task<List<DetectedServer>> ScanAsync()
        {
            _logger.LogInformation("Démarrage du scan des serveurs de jeux...");

            // Only port numbers are kept, so a listener on any local address counts, and both sets
            // are taken once so every server in this scan is checked against the same snapshot.
            var activeTcp = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners()
                .Select(p => (uint)p.Port)
                .ToHashSet();

            var activeUdp = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveUdpListeners()
                .Select(p => (uint)p.Port)
                .ToHashSet();

            // Exceptions from this load or from the per-server database update below are not
            // caught, so they end the scan before the pruning step.
            var knownServers = await _data.GetGameServerConfigs();

            _logger.LogInformation("Serveurs de jeux connus chargés : {Count}", knownServers.Count());

            var results = new List<DetectedServer>();

            foreach (var server in knownServers)
            {
                // Both sets are checked whatever server.Type says, so a TCP listener also
                // satisfies a server configured as UDP.
                bool isListening = activeTcp.Contains(server.Port) || activeUdp.Contains(server.Port);

                if (!isListening)
                    continue;

                // Each listening server starts its own netstat run; a port whose owner cannot be
                // resolved counts as not running and is pruned below.
                var process = GetProcessByPort(server.Port);

                if (process is null)
                    continue;

                // Grab process-level info
                DateTime? startTime = null;
                TimeSpan? uptime = null;
                double? memoryMb = null;

                // The reads are separate, so if WorkingSet64 throws after StartTime succeeded,
                // only MemoryMb stays null; 524288000 bytes gives 500.0 MB.
                try
                {
                    startTime = process.StartTime;
                    uptime = DateTime.Now - process.StartTime;
                    memoryMb = process.WorkingSet64 / 1024.0 / 1024.0;
                }
                catch { /* Some processes may disallow access - safe to skip */ }

                var detected = new DetectedServer(
                    server.GameSlug,
                    server.Port,
                    server.Type,
                    process.ProcessName,
                    process.Id,
                    startTime,
                    uptime,
                    memoryMb
                );

                // Two configurations sharing a port both land in results, but the dictionary keeps
                // only the later one.
                _detectedServers[server.Port] = detected;
                results.Add(detected);

                // Missing values log as "--"; hh is the hour of the day, so an uptime of 1 day 2
                // hours 3 minutes shows as 02:03:00.
                _logger.LogInformation(
                    "Serveur détecté : {Game} sur {Port}/{Type} (PID {Pid}, RAM {Memory}MB, Uptime {Uptime})",
                    server.GameTitle, server.Port, server.Type, process.Id,
                    memoryMb?.ToString("0.0") ?? "--",
                    uptime?.ToString(@"hh\:mm\:ss") ?? "--"
                );

                // Update last_detection_at in DB
                await _data.UpdateLastDetection(server.GameSlug, server.Port);
            }

            // Remove any servers that are no longer active
            var currentPorts = results.Select(r => r.Port).ToHashSet();

            // Keys returns a snapshot, so removing entries inside this loop is allowed; every port
            // absent from this scan's results is dropped.
            foreach (var port in _detectedServers.Keys)
            {
                if (!currentPorts.Contains(port))
                    _detectedServers.TryRemove(port, out _);
            }

            return results;
        }

        /// <summary>
        /// Returns the currently tracked servers.
        /// </summary>
        public IReadOnlyCollection<DetectedServer> GetDetectedServers()
        {
            return _detectedServers.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Attempts to find the process that's actually bound to the specified port.
        /// </summary>
        private static Process? GetProcessByPort(uint port)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "netstat",
                    Arguments = "-ano",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(psi);
                // ReadToEnd drains the pipe before WaitForExit so netstat cannot stall on a full
                // buffer; a null process leaves output null and the method returns null.
                string? output = process?.StandardOutput.ReadToEnd();
                process?.WaitForExit();

                // The first line whose local address (second column) ends with the port wins,
                // whatever its protocol; PID 0 (TIME_WAIT, the idle process) owns nothing.
                var line = output?.Split('\n')
                                  .FirstOrDefault(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [_, var local, .., var owner]
                                                       && local.EndsWith($":{port}") && owner.Trim() != "0");

                var pidRaw = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

                if (int.TryParse(pidRaw, out var pid))
                {
                    // Match PID from netstat with actual OS process
                    return Process.GetProcesses().FirstOrDefault(p => p.Id == pid);
                }
            }
            catch
            {
                // Junk line, expired PID etc — just ignore gracefully
            }

            return null;
        }


        /// <summary>
        /// This follows the same rules as PostDetectedServersAsync for a single RConServer sent to
        /// the connected-players endpoint; a null server is also only logged.
        /// </summary>
        internal async Task PostServerInfoAsync(RConServer server)
        {
            if (_httpClient == null || string.IsNullOrEmpty(_updateConnectedPlayersEndpoint) || server == null)
            {
                _logger.LogWarning("GameServerDetector not initialized or status is null, cannot post Rust status");
                return;
            }
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(server), System.Text.Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(_updateConnectedPlayersEndpoint, content);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Posted Rust serverinfo to {x} endpoint", _updateConnectedPlayersEndpoint);
                }
                else
                {
                    _logger.LogWarning("Failed to post Rust serverinfo. Status: {StatusCode}", response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to post Rust serverinfo to {x} endpoint", _updateConnectedPlayersEndpoint);
            }
        }
    }
}
