/*
 * Relays text chat and WebRTC call setup between connected clients over SignalR. Channels are
 * SignalR groups named by the channel id the client passes. Join, leave and message events go to
 * that group, tagged with the caller's "id" claim. Offer, answer and ICE candidate payloads go to
 * one target connection along with the sender's connection id, so the receiver can reply. Group
 * membership is kept only by SignalR.
 */
using Microsoft.AspNetCore.SignalR;

namespace MeltaVel.Core.Hubs
{
    public class ChatHub : Hub
    {
        public async Task JoinChannel(string channelId)
        {
            await Groups.AddToGroupAsync(this.Context.ConnectionId, channelId);
            var username = this.Context.User.FindFirst("id")?.Value;
            // OthersInGroup skips the caller. The peers receive the caller's connection id, which
            // they can use as the target of SendOffer.
            await Clients.OthersInGroup(channelId).SendAsync("UserJoined", username, this.Context.ConnectionId);
        }

        public async Task LeaveChannel(string channelId)
        {
            // récup username
            var username = this.Context.User.FindFirst("id")?.Value;

            // Notifier que l'utilisateur quitte
            await Clients.Group(channelId).SendAsync("UserLeft", username, Context.ConnectionId);

            // Retirer du channel SignalR
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, channelId);
        }

        public async Task SendMessage(string channelId, string message)
        {
            var username = this.Context.User.FindFirst("id")?.Value;
            await Clients.Group(channelId).SendAsync("ReceiveMessage", username, message);
        }

        public async Task SendOffer(string targetConnectionId, string offer)
        {
            await Clients.Client(targetConnectionId).SendAsync("ReceiveOffer", this.Context.ConnectionId, offer);
        }

        public async Task SendAnswer(string targetConnectionId, string answer)
        {
            await Clients.Client(targetConnectionId).SendAsync("ReceiveAnswer", this.Context.ConnectionId, answer);
        }

        public async Task SendIceCandidate(string targetConnectionId, string candidate)
        {
            await Clients.Client(targetConnectionId).SendAsync("ReceiveIceCandidate", this.Context.ConnectionId, candidate);
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            var username = this.Context.User.FindFirst("id")?.Value;

            if (username != null)
                await Groups.RemoveFromGroupAsync(Context.ConnectionId, username);

            await base.OnDisconnectedAsync(exception);
        }

        public async Task SendSpeakingStatus(string channelId, bool speaking)
        {
            var username = this.Context.User.FindFirst("id")?.Value;

            if (username != null)
            {
                await Clients.OthersInGroup(channelId).SendAsync("ReceiveSpeakingStatus", username, speaking);
            }
        }
    }
}
