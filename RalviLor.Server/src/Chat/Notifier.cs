/*
 * Pushes SignalR messages through the ChatHub context, either to chosen users or to every
 * connected client.
 */
using Microsoft.AspNetCore.SignalR;

namespace RalviLor.Server.Chat;

public sealed class Notifier
{
    private readonly IHubContext<ChatHub> hub;

    public Notifier(IHubContext<ChatHub> hub) { this.hub = hub; }

    /// <summary>
    /// SignalR addresses users by string identifier, so each numeric id is converted first.
    /// </summary>
    public Task ToUsers(IEnumerable<long> userIds, string method, object payload)
        => hub.Clients.Users(userIds.Select(id => id.ToString()).ToList()).SendAsync(method, payload);

    public Task ToAll(string method, object payload) => hub.Clients.All.SendAsync(method, payload);
}
