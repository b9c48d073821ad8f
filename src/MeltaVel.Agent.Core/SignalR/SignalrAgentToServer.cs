/*
 * Wraps the agent's hub connection: the first StartAsync call registers the server-to-agent
 * handlers, and every call starts the connection only when it is disconnected, logging rather than
 * throwing on failure. Incoming handlers store username file configs in AgentStorage and a checked
 * local games directory in Storage. SendMessage sends only while connected.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using MeltaVel.Core.Models;

namespace MeltaVel.Agent.Core.SignalR;

public class SignalrAgentToServer(
    HubConnection connection,
    ILogger<SignalrAgentToServer> logger,
    AgentStorage agentStorage,
    MeltaVel.Core.Storage storage)
{
    // This class will be used across the application, sometime we want to know connection id
    public HubConnection Connection { get; set; } = connection;

    /// <summary>
    /// Stops handlers being added again on each retry of the polling loop, since each On call adds
    /// another callback for the same method.
    /// </summary>
    private bool _handlersRegistered;
    
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!_handlersRegistered)
        {
            _handlersRegistered = true;

            var lastReconnectionId = "";
            Connection.Reconnected += connectionId =>
            {
                lastReconnectionId = connectionId;
                return Task.CompletedTask;
            };

            // Register handlers
            Connection.On<string>("ReceiveData", data => { logger.LogInformation("Data received from server: {Data}", data); });

            // Receive usernames configurations
            Connection.On<List<UsernameFileConfig>>("SetUsernameConfigs", configs =>
            {
                agentStorage.UsernameFileConfigs = configs;
            });

            // Receive local games directory from server
            Connection.On<string>("SetLocalGamesDir", localGamesDir =>
            {
                // An empty value or a folder that does not exist on this machine is ignored,
                // keeping the previous LocalGamesDir.
                if (string.IsNullOrEmpty(localGamesDir) || !Directory.Exists(localGamesDir))
                {
                    logger.LogWarning("Dossier local de jeux invalid reçu depuis le serveur : {LocalGamesDir}", localGamesDir);
                    return;
                }
                
                storage.LocalGamesDir = localGamesDir;
            });
        }


        // Connect using connection (avoid starting multiple times)
        if (Connection.State is HubConnectionState.Disconnected)
        {
            try
            {
                await Connection.StartAsync(cancellationToken);
                logger.LogInformation("AGENT -> SERVER : Connexion réussie");
            }
            catch (Exception)
            {
                // Callers learn whether the start worked only from Connection.State.
                logger.LogWarning("AGENT -> SERVER : Attente de la connexion...");
            }
        }
    }

    public async Task SendMessage(string message)
    {
        // Messages sent while not connected are dropped without notice.
        if (Connection.State is HubConnectionState.Connected)
        {
            await Connection.SendAsync("SendMessageToServer", message);
        }
    }
}
