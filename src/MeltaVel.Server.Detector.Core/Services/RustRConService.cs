/*
 * Talks to a game server's RCON over a WebSocket and matches each reply to its request by a
 * numeric Identifier. The constructor connects and blocks until Start completes. SendCommand
 * registers a TaskCompletionSource under a random id and waits up to five seconds, while OnMessage
 * completes the waiting source whose id matches the reply. On timeout the public methods return
 * null.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeltaVel.Server.Detector.Core.Models;
using Websocket.Client;

namespace MeltaVel.Server.Detector.Core.Services
{
    public class RustRConService : IRConService
    {
        private readonly IWebsocketClient client;
        private readonly ILogger<RustRConService> logger;
        /// <summary>
        /// Requests awaiting a reply, keyed by Identifier; SendCommand removes each entry after the
        /// reply or the timeout, and OnMessage only reads them.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> pending = new();

        public RustRConService(ILogger<RustRConService> logger, IConfiguration config)
        {
            this.logger = logger;
            var wsUrl = config["Games:Rust:WsRconUrl"] ?? throw new InvalidOperationException("Missing Rust RCON WS URL");

            client = new WebsocketClient(new Uri(wsUrl))
            {
                ReconnectTimeout = TimeSpan.FromSeconds(10),
                ErrorReconnectTimeout = TimeSpan.FromSeconds(5)
            };

            client.MessageReceived.Subscribe(OnMessage);
            client.Start().Wait();
        }

        private void OnMessage(ResponseMessage msg)
        {
            // Binary frames carry no text and are ignored; malformed JSON or a non-integer
            // Identifier throws and is swallowed below.
            if (msg.Text == null) return;

            try
            {
                using var doc = JsonDocument.Parse(msg.Text);
                if (!doc.RootElement.TryGetProperty("Identifier", out var idElem)) return;

                int id = idElem.GetInt32();
                if (!pending.TryGetValue(id, out var tcs)) return;

                if (doc.RootElement.TryGetProperty("Message", out var messageElem))
                {
                    string? result = messageElem.GetString();
                    // An empty or whitespace reply leaves the source incomplete, so the caller
                    // times out and gets null; later replies with the same id do nothing once a
                    // result is set.
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        tcs.TrySetResult(result);
                    }
                }
            }
            catch
            {
                // fail silently
            }
        }

        private async Task<string?> SendCommand(string command)
        {
            if (!client.IsRunning)
            {
                await client.Start();
                await Task.Delay(300);
            }

            // Ids fall between 1000 and 9998 because the upper bound of Next is exclusive.
            int id = Random.Shared.Next(1000, 9999);
            var tcs = new TaskCompletionSource<string>();
            pending.TryAdd(id, tcs);

            var json = JsonSerializer.Serialize(new
            {
                Identifier = id,
                Message = command,
                Name = "RustMon"
            });

            logger.LogInformation("Envoi commande RCON : {Cmd} (ID: {Id})", command, id);
            client.Send(json);

            var timeout = Task.Delay(5000);
            var finished = await Task.WhenAny(tcs.Task, timeout);
            // The entry is removed on both paths, so a reply arriving after five seconds finds no
            // entry and is dropped.
            pending.TryRemove(id, out _);

            // Result does not block because WhenAny only picks a task that has already completed.
            return finished == tcs.Task ? tcs.Task.Result : null;
        }

        public async Task<RustStatusResponse?> GetStatusAsync()
        {
            var result = await SendCommand("status");
            return result != null ? RustStatusResponse.FromText(result) : null;

        }

        public async Task<RustPlayerListResponse?> GetPlayerListAsync()
        {
            var result = await SendCommand("playerlist");
            logger.LogInformation("Got player list response: {Raw}", result);
            return result != null ? RustPlayerListResponse.FromJson(result) : null;
        }

        public Task<string?> SendCommandAsync(string command)
            => SendCommand(command);
    }
}
