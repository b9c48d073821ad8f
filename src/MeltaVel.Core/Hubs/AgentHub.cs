using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using MeltaVel.Core.Processes;
using MeltaVel.Core.Models;

namespace MeltaVel.Core.Hubs
{
    /// <summary>
    /// Hub for web clients of the agent. Each connection is recorded in
    /// AgentStorage.SignalrConnections until it disconnects.
    /// </summary>
    public class AgentHub : Hub
    {
        private readonly ILogger<AgentHub> logger;
        private readonly IPerformanceTaskManager performanceTaskManager;
        private readonly AgentStorage agentStorage;
        public AgentHub(ILogger<AgentHub> logger, IPerformanceTaskManager performanceTaskManager, AgentStorage agentStorage)
        {
            this.logger = logger;
            this.performanceTaskManager = performanceTaskManager;
            this.agentStorage = agentStorage;
        }

        /// <summary>
        /// Null for anonymous connections and logged as is.
        /// </summary>
        private string? UserName => this.Context.User?.Identity?.Name;

        /// <summary>
        /// Méthode invoquée automatiquement à la connexion d'un client sur l'Agent
        /// </summary>
        public override async Task OnConnectedAsync()
        {
            this.logger.LogInformation("[WEB] : L'utilisateur {x} s'est connecté à l'agent avec l'id : {y}", this.Context.User?.Identity?.Name, this.Context.ConnectionId);
            // One entry per connection id. OnDisconnectedAsync removes it again.
            this.agentStorage.SignalrConnections.Add(new SignalrConnectionDefinition()
            {
                ConnectionId = this.Context.ConnectionId,
                Description = "WEB -> AGENT",
                Connected = true
            });
            await base.OnConnectedAsync();
        }

        /// <summary>
        /// Méthode invoquée automatiquement à la déconnexion d'un client de l'Agent
        /// </summary>
        public override Task OnDisconnectedAsync(Exception? exception)
        {
            this.logger.LogInformation("[WEB] : L'utilisateur {x} s'est déconnecté de l'agent avec l'id : {y}", this.UserName, this.Context.ConnectionId);
            // Matches on connection id and skips null entries. If no entry matches, nothing is
            // removed.
            var connectionDefinition = this.agentStorage.SignalrConnections.FirstOrDefault(c => c != null && c.ConnectionId == this.Context.ConnectionId);
            if (connectionDefinition != null)
            {
                this.agentStorage.SignalrConnections.Remove(connectionDefinition);
            }

            return base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Méthode permettant de monitorer les cpu et ram du système en temps réel
        /// </summary>
        public Task StartPerformanceInfos()
        {
            this.logger.LogInformation("[WEB] : L'utilisateur {x} a démarré le performance monitoring", this.UserName);
            // Passes ConnectionAborted so the monitoring can end when this connection closes, even
            // without StopPerformanceInfos.
            performanceTaskManager.StartTask(this.Context.ConnectionId, this.Context.ConnectionAborted);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Méthode permettant d'arrêter le monitoring des performances de l'agent
        /// </summary>
        public Task StopPerformanceInfos()
        {
            this.logger.LogInformation("[WEB] : L'utilisateur {x} a arrêté le performance monitoring", this.UserName);
            // Stops by connection id, the same key StartPerformanceInfos used.
            this.performanceTaskManager.StopTask(this.Context.ConnectionId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Méthode permettant de remonter un problème de config sur un jeu sur le display des clients
        /// </summary>
        public Task NoGameConfig(string gameTitle)
        {
            // Only logs. Nothing is sent back to clients.
            this.logger.LogWarning("[AGENT] : {user} => no game config found for {gameTitle}", this.UserName, gameTitle);
            return Task.CompletedTask;
        }
    }
}
