/*
 * Drives the conversation and message endpoints with several signed-in users from the shared
 * fixture. It covers direct chats and groups with their membership and ownership rules, and the
 * system messages those changes leave. It then follows a message through idempotent send, reply,
 * mentions, edit, reactions, file attachment, search, deletion, read marks, per-user clear and
 * whole-conversation purge. Finally it checks the broadcast channel, where only permitted senders
 * may post. Assertions cover both status codes and the JSON fields clients read, such as title,
 * peerId, unread counters and mention lists.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalviLor.Server.Tests;

[Collection("server")]
public sealed class ConversationTests(ServerFixture server)
{
    /// <summary>
    /// Reads a numeric property, "id" unless another is named, from every element of a JSON array,
    /// so member lists or search hits compare as plain id arrays.
    /// </summary>
    private static long[] Ids(JsonElement array, string property = "id") => array.EnumerateArray().Select(e => e.GetProperty(property).GetInt64()).ToArray();

    [Fact]
    public async Task Direct_chats_and_groups_with_rename_members_owners_leave_and_delete()
    {
        var gil = await server.NewUser("gil.conv");
        var hugo = await server.NewUser("hugo.conv");
        var ivo = await server.NewUser("ivo.conv");

        // Opening the direct chat from either side yields the same id, so the pair shares one
        // conversation.
        var direct = (await gil.Post("/api/conversations/direct", new { userId = hugo.Id })).GetProperty("id").GetInt64();
        Assert.Equal(direct, (await hugo.Post("/api/conversations/direct", new { userId = gil.Id })).GetProperty("id").GetInt64());
        // A direct chat with oneself is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await gil.Http.PostAsJsonAsync("/api/conversations/direct", new { userId = gil.Id })).StatusCode);
        var listed = (await hugo.Get("/api/conversations")).EnumerateArray().Single(c => c.GetProperty("id").GetInt64() == direct);
        // Hugo's entry is titled with Gil's display name (NewUser sets it to the upper-cased
        // username). It names Gil as peer and shows him offline, since Gil has no hub connection.
        Assert.Equal(("GIL.CONV", gil.Id, "offline"), (listed.GetProperty("title").GetString(), listed.GetProperty("peerId").GetInt64(), listed.GetProperty("peerStatus").GetString()));

        // The member list repeats the creator and includes an id that belongs to no user. Creation
        // still succeeds, and the member check below finds only the three real users.
        var group = (await gil.Post("/api/conversations/group", new { name = "Projeto", memberIds = new[] { hugo.Id, gil.Id, 999999 } })).GetProperty("id").GetInt64();
        // Renaming needs ownership: Hugo, a plain member, gets 403, while Gil, the creator, may
        // rename.
        Assert.Equal(HttpStatusCode.Forbidden, (await hugo.Http.PutAsJsonAsync($"/api/conversations/{group}", new { name = "Meu" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await gil.Http.PutAsJsonAsync($"/api/conversations/{group}", new { name = "Projeto X" })).StatusCode);
        await gil.Post($"/api/conversations/{group}/members", new { userIds = new[] { ivo.Id } });
        var detail = await ivo.Get($"/api/conversations/{group}");
        Assert.Equal("Projeto X", detail.GetProperty("conv").GetProperty("title").GetString());
        Assert.Equal([gil.Id, hugo.Id, ivo.Id], Ids(detail.GetProperty("members")).Order());
        // Of the three system messages written so far, only one reaches Ivo, who was added last.
        Assert.Single((await ivo.Get($"/api/conversations/{group}/messages")).EnumerateArray()); // joins see only what comes after

        // Making Hugo an owner is what lets him remove Ivo on the next line.
        await gil.Post($"/api/conversations/{group}/owners/{hugo.Id}", new { });
        Assert.Equal(HttpStatusCode.OK, (await hugo.Http.DeleteAsync($"/api/conversations/{group}/members/{ivo.Id}")).StatusCode);
        // Removing oneself is how a member leaves. Afterwards the group answers Gil with 404, not
        // 403.
        Assert.Equal(HttpStatusCode.OK, (await gil.Http.DeleteAsync($"/api/conversations/{group}/members/{gil.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await gil.Http.GetAsync($"/api/conversations/{group}")).StatusCode);
        var texts = (await hugo.Get($"/api/conversations/{group}/messages")).EnumerateArray().Select(m => m.GetProperty("body").GetString()).ToList();
        // Each change left a system message that names actor and target by display name, in order.
        // These are the server's fixed Portuguese texts, so any change in wording breaks this
        // assertion.
        Assert.Equal(["GIL.CONV criou o grupo \"Projeto\"", "GIL.CONV renomeou o grupo para \"Projeto X\"", "GIL.CONV adicionou IVO.CONV", "HUGO.CONV removeu IVO.CONV", "GIL.CONV saiu do grupo"], texts);

        // Hugo, the owner still in the group, may delete it, after which it answers 404 to him as
        // well.
        Assert.Equal(HttpStatusCode.OK, (await hugo.Http.DeleteAsync($"/api/conversations/{group}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await hugo.Http.GetAsync($"/api/conversations/{group}")).StatusCode);
    }

    [Fact]
    public async Task Messages_send_reply_mention_edit_react_delete_search_read_clear_and_purge()
    {
        var joao = await server.NewUser("joao.msg");
        var kaue = await server.NewUser("kaue.msg");
        var group = (await joao.Post("/api/conversations/group", new { name = "Mensagens", memberIds = new[] { kaue.Id } })).GetProperty("id").GetInt64();
        var url = $"/api/conversations/{group}/messages";

        // Sending again with the same clientId returns the first message's id instead of creating
        // a second message, so a client retry doesn't duplicate.
        var first = await joao.Post(url, new { body = "Oi @kaue.msg e @joao.msg", clientId = "c-1" });
        var id = first.GetProperty("id").GetInt64();
        Assert.Equal(id, (await joao.Post(url, new { body = "Oi de novo", clientId = "c-1" })).GetProperty("id").GetInt64());
        // Of the two mentions only Kaue is kept: Joao's mention of himself doesn't count.
        Assert.Equal([kaue.Id], first.GetProperty("mentions").EnumerateArray().Select(x => x.GetInt64()));
        var everyone = await kaue.Post(url, new { body = "@todos reunião", replyToId = id });
        Assert.Equal([joao.Id], everyone.GetProperty("mentions").EnumerateArray().Select(x => x.GetInt64()));
        Assert.Equal(id, everyone.GetProperty("reply").GetProperty("id").GetInt64());
        Assert.Equal(1, (await joao.Get("/api/conversations")).EnumerateArray().Single(c => c.GetProperty("id").GetInt64() == group).GetProperty("unreadMentions").GetInt32());

        // Only the author may edit; Kaue gets 403 on Joao's message.
        Assert.Equal(HttpStatusCode.Forbidden, (await kaue.Http.PutAsJsonAsync($"/api/messages/{id}", new { body = "não é meu" })).StatusCode);
        // The edit stamps editedAt and recomputes mentions from the new body. That body mentions
        // nobody, so the list is now empty.
        var edited = await (await joao.Http.PutAsJsonAsync($"/api/messages/{id}", new { body = "Oi editado" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(JsonValueKind.String, edited.GetProperty("editedAt").ValueKind);
        Assert.Empty(edited.GetProperty("mentions").EnumerateArray());

        // Reactions accept only some emoji; this one is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await kaue.Http.PostAsJsonAsync($"/api/messages/{id}/reactions", new { emoji = "🤖" })).StatusCode);
        // Reacting with the same emoji twice toggles it. The first call adds Kaue to that emoji's
        // userIds; the second removes him, which leaves no reactions at all.
        var reacted = await kaue.Post($"/api/messages/{id}/reactions", new { emoji = "👍" });
        Assert.Equal([kaue.Id], reacted.GetProperty("reactions")[0].GetProperty("userIds").EnumerateArray().Select(x => x.GetInt64()));
        Assert.Empty((await kaue.Post($"/api/messages/{id}/reactions", new { emoji = "👍" })).GetProperty("reactions").EnumerateArray());

        // The file goes in the part named "file" and the caption in "body". The non-ASCII file
        // name is checked later against the download's encoded filename.
        using var form = new MultipartFormDataContent { { new StringContent("conteúdo do anexo"), "file", "relatório.txt" }, { new StringContent("legenda"), "body" } };
        var sent = await (await joao.Http.PostAsync($"/api/conversations/{group}/files", form)).Content.ReadFromJsonAsync<JsonElement>();
        var fileId = sent.GetProperty("file").GetProperty("id").GetInt64();
        Assert.Equal(("file", "legenda", "text/plain"), (sent.GetProperty("kind").GetString(), sent.GetProperty("body").GetString(), sent.GetProperty("file").GetProperty("contentType").GetString()));
        // The other member downloads the file with download=true. The name comes back through
        // FileNameStar, the encoded filename* parameter that can carry non-ASCII letters.
        var download = await kaue.Http.GetAsync($"/api/files/{fileId}?download=true");
        Assert.Equal("conteúdo do anexo", await download.Content.ReadAsStringAsync());
        Assert.Equal("relatório.txt", download.Content.Headers.ContentDisposition!.FileNameStar);

        // Search matches the edited text, so it indexes the current body.
        Assert.Equal([id], Ids(await kaue.Get("/api/search?q=editado")));
        Assert.Equal(HttpStatusCode.Forbidden, (await kaue.Http.DeleteAsync($"/api/messages/{id}")).StatusCode);
        // After the author deletes it, the message stays in the list flagged deleted with a null
        // body, and it no longer turns up in search.
        Assert.Equal(HttpStatusCode.OK, (await joao.Http.DeleteAsync($"/api/messages/{id}")).StatusCode);
        var deleted = (await kaue.Get(url)).EnumerateArray().Single(m => m.GetProperty("id").GetInt64() == id);
        Assert.True(deleted.GetProperty("deleted").GetBoolean());
        Assert.Equal(JsonValueKind.Null, deleted.GetProperty("body").ValueKind);
        Assert.Empty((await kaue.Get("/api/search?q=editado")).EnumerateArray());

        // Marking the newest message, the file, as read brings Kaue's unread count for the group
        // to zero.
        await kaue.Post($"/api/conversations/{group}/read", new { messageId = sent.GetProperty("id").GetInt64() });
        Assert.Equal(0, (await kaue.Get("/api/conversations")).EnumerateArray().Single(c => c.GetProperty("id").GetInt64() == group).GetProperty("unread").GetInt32());

        // Clearing is per user: Kaue's history empties while Joao's doesn't. Kaue also loses
        // access to the attached file and gets 404.
        await kaue.Post($"/api/conversations/{group}/clear", new { });
        Assert.Empty((await kaue.Get(url)).EnumerateArray());
        Assert.NotEmpty((await joao.Get(url)).EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await kaue.Http.GetAsync($"/api/files/{fileId}")).StatusCode);

        // Kaue, a plain member, can't purge. Joao, the creator, can, and the purge removes the
        // messages for everyone together with the stored file.
        Assert.Equal(HttpStatusCode.Forbidden, (await kaue.Http.PostAsync($"/api/conversations/{group}/purge", null)).StatusCode);
        await joao.Post($"/api/conversations/{group}/purge", new { });
        Assert.Empty((await joao.Get(url)).EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await joao.Http.GetAsync($"/api/files/{fileId}")).StatusCode);
    }

    [Fact]
    public async Task Only_authorized_users_send_to_the_broadcast_channel()
    {
        var lia = await server.NewUser("lia.aviso");
        // A new user already sees exactly one broadcast conversation in the list.
        var broadcast = (await lia.Get("/api/conversations")).EnumerateArray().Single(c => c.GetProperty("type").GetString() == "broadcast").GetProperty("id").GetInt64();
        // NewUser creates accounts with canBroadcast off, so Lia's post is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await lia.Http.PostAsJsonAsync($"/api/conversations/{broadcast}/messages", new { body = "aviso" })).StatusCode);
        // The admin may post, and the priority sent is echoed back on the message.
        var notice = await server.Admin.Post($"/api/conversations/{broadcast}/messages", new { body = "Aviso urgente", priority = 1 });
        Assert.Equal(1, notice.GetProperty("priority").GetInt32());
        // The fresh notice puts the broadcast conversation at the top of Lia's list, with one
        // unread message.
        var top = (await lia.Get("/api/conversations")).EnumerateArray().First();
        Assert.Equal((broadcast, 1), (top.GetProperty("id").GetInt64(), top.GetProperty("unread").GetInt32()));
    }
}
