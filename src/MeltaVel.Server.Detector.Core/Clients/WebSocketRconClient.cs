using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MeltaVel.Server.Detector.Core.Rcon;
using Websocket.Client;

namespace MeltaVel.Server.Detector.Core.Clients;
public class WebSocketRconClient : IRconClient
{
    private readonly ILogger _log;
    private readonly Uri _uri;
    private WebsocketClient? _client;
    private int _lastIdentifier;
    
    public WebSocketRconClient(string host, int port, string password, ILogger log)
    {
        _log   = log;
        // The password becomes the URL path, which is how the Rust web console authenticates.
        _uri   = new Uri($"ws://{host}:{port}/{password}");   // CLÉ = mot de passe dans l’URL
    }

    public async Task<bool> ConnectAsync(CancellationToken token = default)
    {
        // Only host and port are logged so the password in the path stays out of logs.
        _log.LogInformation("Connexion à ws://{Host}:{Port}", _uri.Host, _uri.Port);

        // Each call creates a new client without disposing any previous one.
        _client = new WebsocketClient(_uri)
        {
            ReconnectTimeout      = TimeSpan.FromSeconds(10),
            ErrorReconnectTimeout = TimeSpan.FromSeconds(5)
        };

        try
        {
            await _client.Start();
            _log.LogInformation("Connecté au serveur RCON.");
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Échec de connexion RCON");
            return false;
        }
    }

    /// <summary>
    /// Envoie une commande et attend la 1re réponse texte.
    /// </summary>
    public async Task<string?> SendAsync(string command, CancellationToken token = default)
    {
        if (_client is null) throw new InvalidOperationException("Client non connecté");

        // Completed by the first reply that carries this command's Identifier and a non-blank
        // Message; console or chat output and other commands' replies are ignored.
        var identifier = Interlocked.Increment(ref _lastIdentifier);
        var tcs = new TaskCompletionSource<string?>();
        // The subscription lives only for this call, so replies arriving after it returns are
        // dropped.
        using var sub = _client.MessageReceived
            .Subscribe(msg =>
            {
                // Binary frames have no text and are skipped.
                if (msg.Text is null) return;
                try
                {
                    // Rust renvoie { "Identifier":1, "Message":"STATUS …", "Type":"Generic", "Stacktrace":"" }
                    using var doc = JsonDocument.Parse(msg.Text);
                    if (doc.RootElement.TryGetProperty("Identifier", out var id) && id.GetInt32() == identifier
                        && doc.RootElement.TryGetProperty("Message", out var m))
                    {
                        var text = m.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                            tcs.TrySetResult(text);
                    }
                }
                catch
                {
                   /* ignore malformed message */
                }
            });

        // Format standard Rust RCON JSON :
        var payload = JsonSerializer.Serialize(new
        {
            Identifier = identifier, // entier non nul, propre à chaque commande
            Message    = command,
            Name       = "MeltaVelRcon"
        });

        _log.LogInformation("Commande envoyée : {Cmd}", command);
        // Send is called after subscribing so a quick reply cannot be missed.
        _client.Send(payload);

        // attendre réponse (max 5 s)
        if (await Task.WhenAny(tcs.Task, Task.Delay(5_000, token)) != tcs.Task)
        {
            _log.LogWarning("Timeout sur la commande {Cmd}", command);
            return null;
        }

        return tcs.Task.Result;
    }

    public ValueTask DisposeAsync()
    {
        _client?.Dispose();
        return ValueTask.CompletedTask;
    }
}
