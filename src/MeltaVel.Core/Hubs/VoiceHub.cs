/*
 * Lets clients join voice channels held as SignalR groups and share producer ids with the other
 * members of a channel.
 */
using Microsoft.AspNetCore.SignalR;

namespace MeltaVel.Core.Hubs
{
    public class VoiceHub : Hub
    {
        public async Task JoinChannel(string channelId, string userId)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, channelId);
            await Clients.OthersInGroup(channelId).SendAsync("UserJoined", userId, "UserNickname");
        }

        public async Task SendProducerId(string channelId, string producerId)
        {
            var username = this.Context.User.Identity.Name;

            // Here the sender is the authenticated identity name, not a client-supplied id as in
            // JoinChannel.
            await Clients.OthersInGroup(channelId).SendAsync("ReceiveProducerId", username, producerId);
        }
    }
}
