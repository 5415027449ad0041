/*
 * Checks the SignalR hub's live pushes between the two users of a direct chat. A message sent
 * while the recipient was offline arrives once the recipient connects, and presence changes reach
 * the other side. A connection is recorded as a session with its machine, Windows user and client
 * version. Delivery and read receipts travel back to the sender. Each connection queues the
 * methods it subscribed to, and Next waits for the matching push, so pushes caused by other tests
 * on the shared server are skipped.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace RalviLor.Server.Tests;

[Collection("server")]
public sealed class HubTests(ServerFixture server)
{
    [Fact]
    public async Task Hub_pushes_presence_pending_and_new_messages_acknowledgements_and_sessions()
    {
        var mia = await server.NewUser("mia.hub");
        var noe = await server.NewUser("noe.hub");
        var chat = (await mia.Post("/api/conversations/direct", new { userId = noe.Id })).GetProperty("id").GetInt64();
        var url = $"/api/conversations/{chat}/messages";
        // This message is sent before either user connects to the hub, so Noe must receive it as
        // pending once connected.
        var offline = (await mia.Post(url, new { body = "enquanto você estava fora" })).GetProperty("id").GetInt64();
        bool From(JsonElement e, long userId) => e.GetProperty("userId").GetInt64() == userId;
        bool Is(JsonElement e, long id) => e.GetProperty("id").GetInt64() == id;

        // Mia connects first, so Noe coming online reaches her as a presence push.
        var miaLive = await mia.Hub("presence", "delivered", "message", "read");
        var noeLive = await noe.Hub("message");
        // Connecting is enough for the pending message to be pushed to Noe.
        await noeLive.Next("message", m => Is(m, offline));
        var online = await miaLive.Next("presence", e => From(e, noe.Id));
        Assert.True(online.GetProperty("online").GetBoolean());
        Assert.Equal("available", online.GetProperty("status").GetString());

        // Machine, Windows user and version come from the query string that Session.Hub puts on
        // the connection URL. The connection also sets Noe's lastMachine.
        var session = Assert.Single((await mia.Get($"/api/users/{noe.Id}/sessions")).EnumerateArray());
        Assert.Equal(("PC-01", "EMPRESA\\ana", "1.2.3"), (session.GetProperty("machine").GetString(), session.GetProperty("windowsUser").GetString(), session.GetProperty("client").GetString()));
        Assert.Equal("PC-01", (await noe.Get("/api/me")).GetProperty("user").GetProperty("lastMachine").GetString());

        // Acknowledging the pending message over the hub becomes a delivered push to Mia that
        // names the conversation.
        await noeLive.Connection.InvokeAsync("Acknowledge", new[] { offline });
        var delivered = await miaLive.Next("delivered", e => e.GetProperty("messageId").GetInt64() == offline);
        Assert.Equal(chat, delivered.GetProperty("conversationId").GetInt64());

        var live = (await mia.Post(url, new { body = "agora ao vivo" })).GetProperty("id").GetInt64();
        await noeLive.Next("message", m => Is(m, live));
        await miaLive.Next("message", m => Is(m, live));
        // The read mark points far past the newest message. Marking read also yields a delivered
        // push for the live message, which Noe never acknowledged.
        await noe.Post($"/api/conversations/{chat}/read", new { messageId = live + 1000 });
        delivered = await miaLive.Next("delivered", e => e.GetProperty("messageId").GetInt64() == live);
        Assert.Equal(chat, delivered.GetProperty("conversationId").GetInt64());
        Assert.Equal(live, (await miaLive.Next("read", e => From(e, noe.Id))).GetProperty("messageId").GetInt64()); // the mark stops at the last message

        // Closing Noe's only connection turns Noe offline, removes the session and fills in
        // lastSeen.
        await noeLive.Connection.DisposeAsync();
        var gone = await miaLive.Next("presence", e => From(e, noe.Id));
        Assert.Equal((false, "offline"), (gone.GetProperty("online").GetBoolean(), gone.GetProperty("status").GetString()));
        Assert.Empty((await mia.Get($"/api/users/{noe.Id}/sessions")).EnumerateArray());
        Assert.NotEqual(JsonValueKind.Null, (await noe.Get("/api/me")).GetProperty("user").GetProperty("lastSeen").ValueKind);
        await miaLive.Connection.DisposeAsync();
    }
}
