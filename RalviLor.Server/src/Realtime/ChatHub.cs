/*
 * Real-time chat endpoint for signed-in users. On connect it records the caller's machine, user
 * and client version in the session list and the users table, announces the user as online when
 * presence reports the connection as new, and pushes the caller's pending messages. Acknowledge
 * turns receipts into "delivered" notices to each sender. On disconnect it drops the session, and
 * only when presence reports the user as gone it stores last_seen and announces offline.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;
using RalviLor.Server.Endpoints;

namespace RalviLor.Server.Realtime;

/// <summary>
/// Canal em tempo real do chat. Ao conectar, o cliente informa em ?machine=&amp;user=&amp;version= o que o
/// aplicativo desktop expõe em window.selvezaHost; os envios para usuários usam o id (NameIdentifier).
/// </summary>
[Authorize]
public sealed class ChatHub(Db db, ChatStore store, Presence presence, Sessions sessions, Notifier notifier) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var userId = Context.User!.UserId();
        var http = Context.GetHttpContext()!;
        var ip = AuthEndpoints.ClientIp(http);
        string? Query(string name) => AccountEndpoints.Trim(http.Request.Query[name], 80);
        // The machine comes from the query and falls back to a reverse DNS lookup of the client
        // IP.
        var machine = Query("machine") ?? await AccountEndpoints.ReverseDnsAsync(ip);
        var windowsUser = Query("user");
        var client = Query("version");
        // Missing values are stored as empty strings in the session, while the UPDATE below writes
        // them as nulls.
        sessions.Set(new Sessions.Info(userId, Context.ConnectionId, ip ?? "", machine ?? "", windowsUser ?? "", client ?? "", Clock.Now()));

        using var c = db.Open();
        c.Execute("UPDATE users SET last_machine = @machine, last_windows_user = @windowsUser, last_client = @client WHERE id = @userId",
            new { machine, windowsUser, client, userId });
        // Online is broadcast only when Connect returns true; the stored presence column feeds the
        // status sent.
        if (presence.Connect(userId, Context.ConnectionId))
        {
            var stored = c.ExecuteScalar<string>("SELECT presence FROM users WHERE id = @userId", new { userId });
            await notifier.ToAll("presence", new { userId, online = true, status = presence.StatusOf(userId, stored) });
        }
        // Pending messages go only to this connection, not to the user's other ones.
        foreach (var message in store.PendingFor(c, userId))
            await Clients.Caller.SendAsync("message", message);
        await base.OnConnectedAsync();
    }

    /// <summary>O cliente confirma as mensagens recebidas; cada remetente fica sabendo das que chegaram a todos.</summary>
    public async Task Acknowledge(long[] messageIds)
    {
        using var c = db.Open();
        foreach (var (conversationId, messageId, senderId) in store.Acknowledge(c, Context.User!.UserId(), messageIds))
            await notifier.ToUsers([senderId], "delivered", new { messageId, conversationId });
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var userId = Context.User!.UserId();
        sessions.Remove(Context.ConnectionId);
        // The session is removed even when presence reports other connections still open.
        if (presence.Disconnect(userId, Context.ConnectionId))
        {
            using (var c = db.Open())
                c.Execute("UPDATE users SET last_seen = @now WHERE id = @userId", new { now = Clock.Now(), userId });
            await notifier.ToAll("presence", new { userId, online = false, status = presence.StatusOf(userId, null) });
        }
        await base.OnDisconnectedAsync(exception);
    }
}
