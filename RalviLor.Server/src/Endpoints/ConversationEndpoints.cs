/*
 * Maps the authenticated chat HTTP API under /api: it covers conversations, group membership and
 * ownership, messages, file uploads and downloads, read marks, reactions and search. Each handler
 * opens its own SQLite connection from ChatStore and looks up the caller's membership row before
 * it reads or writes anything. It then runs Dapper SQL or store helpers and pushes realtime events
 * through Notifier to the users affected. A caller who is not a member gets 404, the same answer
 * as for an id that does not exist. Group changes go through SystemMessage, which stores a system
 * message and then sends conversationUpdated to the current members.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;

namespace RalviLor.Server.Endpoints;

public static class ConversationEndpoints
{
    /// <summary>
    /// Upper limit on the trimmed message length. Sending or editing a longer text is rejected with
    /// 400, while a longer file caption is cut down to this length.
    /// </summary>
    private const int MaxBody = 8000;
    /// <summary>
    /// Only these exact strings are accepted as reactions. The heart includes the U+FE0F variation
    /// selector, so a bare heart character without it is refused.
    /// </summary>
    public static readonly string[] Emojis = ["👍", "❤\uFE0F", "😂", "😮", "😢", "🙏", "✅"];
    /// <summary>
    /// Picks the MIME type from the uploaded file's extension. Upload uses it and falls back to
    /// application/octet-stream when the extension is unknown.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();
    /// <summary>
    /// Downloads are shown in the browser only for content types in this set; every other type is
    /// sent with an attachment file name.
    /// </summary>
    private static readonly HashSet<string> InlineTypes =
        ["image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp"];

    /// <summary>
    /// Registers every route below on the application; none of them exists until this runs.
    /// </summary>
    public static void MapConversationEndpoints(this WebApplication app)
    {
        // RequireAuthorization on the group means each handler receives an authenticated
        // ClaimsPrincipal, which user.UserId() reads.
        var api = app.MapGroup("/api").RequireAuthorization();

        api.MapGet("/conversations", (ClaimsPrincipal user, ChatStore store) =>
            store.ListConversations(user.UserId()));

        // The :long constraint makes a non-numeric id fail to match the route, so the request
        // never reaches the handler.
        api.MapGet("/conversations/{id:long}",
            (long id, ClaimsPrincipal user, ChatStore store) =>
            {
                using var c = store.Open();
                // The membership check runs first, so an existing conversation the caller is not
                // in still answers 404.
                if (store.GetMembership(c, id, user.UserId()) is null) return Results.NotFound();
                // Reuses the list query filtered to one id, so the summary has the same shape as
                // the entries returned by GET /conversations.
                var conv = store.ListConversations(user.UserId(), id).FirstOrDefault();
                return conv is null ? Results.NotFound() : Results.Ok(new { conv, members = store.Members(c, id) });
            });

        // Abrir (ou criar) uma conversa direta com outra pessoa.
        api.MapPost("/conversations/direct",
            (DirectRequest req, ClaimsPrincipal user, ChatStore store) =>
            {
                var me = user.UserId();
                // Refuses a direct conversation with oneself before any database work is done.
                if (req.UserId == me) return Results.BadRequest(new { error = "Escolha outra pessoa." });
                using var c = store.Open();
                // The other person must exist and be active; an inactive or unknown id gives 404.
                var exists = c.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM users WHERE id = @id AND active = 1", new { id = req.UserId }) > 0;
                if (!exists) return Results.NotFound();

                // Orders the two ids so the key does not depend on who starts. Users 7 and 3 both
                // get "3:7", which maps each pair to a single direct conversation.
                var key = $"{Math.Min(me, req.UserId)}:{Math.Max(me, req.UserId)}";
                // When a conversation with this key exists, its id is returned unchanged and no
                // member rows are touched.
                var conversationId = c.ExecuteScalar<long?>(
                    "SELECT id FROM conversations WHERE direct_key = @key", new { key });
                if (conversationId is null)
                {
                    // The conversation row and both member rows are committed together. If any
                    // insert throws, the transaction is disposed without Commit and nothing is
                    // kept.
                    using var tx = c.BeginTransaction();
                    // last_insert_rowid() runs in the same command, so it returns the id of the
                    // row just inserted.
                    conversationId = c.ExecuteScalar<long>(
                        """
                        INSERT INTO conversations (type, direct_key, created_by, created_at) VALUES ('direct', @key, @me, @now);
                        SELECT last_insert_rowid();
                        """, new { key, me, now = Clock.Now() }, tx);
                    // Both members go in one multi-row insert with no role, so the role column
                    // keeps whatever default the table gives it.
                    c.Execute(
                        "INSERT INTO members (conversation_id, user_id, joined_at) VALUES (@id, @me, @now), (@id, @other, @now)",
                        new { id = conversationId, me, other = req.UserId, now = Clock.Now() }, tx);
                    tx.Commit();
                }
                // Only the id is returned, both for a new and for an existing conversation.
                return Results.Ok(new { id = conversationId });
            });

        // Criar um grupo, com quem o criador escolher.
        api.MapPost("/conversations/group",
            async (GroupRequest req, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                // The text that Validate.Name returns is ignored; the client always receives this
                // fixed message.
                var nameError = Validate.Name(req.Name);
                if (nameError is not null)
                    return Results.BadRequest(new { error = "Informe o nome do grupo (até 80 caracteres)." });

                var me = user.UserId();
                using var c = store.Open();
                // Requested ids are filtered to active users, and duplicates are removed in
                // ActiveUserIds. The creator is dropped here because the creator is inserted
                // separately as owner. Unknown ids are skipped without an error, and an empty list
                // yields a group whose only member is the creator.
                var members = ActiveUserIds(c, req.MemberIds).Where(x => x != me).ToList();
                long id;
                // Conversation, owner row and member rows are committed as one unit.
                using (var tx = c.BeginTransaction())
                {
                    id = c.ExecuteScalar<long>(
                        """
                        INSERT INTO conversations (type, name, created_by, created_at) VALUES ('group', @name, @me, @now);
                        SELECT last_insert_rowid();
                        """, new { name = req.Name.Trim(), me, now = Clock.Now() }, tx);
                    // The creator is the only member inserted with the 'owner' role.
                    c.Execute(
                        "INSERT INTO members (conversation_id, user_id, role, joined_at) VALUES (@id, @me, 'owner', @now)",
                        new { id, me, now = Clock.Now() }, tx);
                    foreach (var m in members)
                        c.Execute(
                            "INSERT INTO members (conversation_id, user_id, joined_at) VALUES (@id, @m, @now)",
                            new { id, m, now = Clock.Now() }, tx);
                    tx.Commit();
                }
                // Runs after Commit, so the system message and the event refer to a group that has
                // already been saved.
                await SystemMessage(c, store, notifier, id, me, $"{user.FindFirstValue(ClaimTypes.GivenName)} criou o grupo \"{req.Name.Trim()}\"");
                return Results.Ok(new { id });
            });

        // Renomear o grupo (dono ou admin).
        api.MapPut("/conversations/{id:long}",
            async (long id, RenameRequest req, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                // Checks run in a fixed order: not a member or not a group gives 404, then a
                // caller who may not manage gives 403, and only then is the name validated.
                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                // Direct and broadcast conversations are reported as not found here, so only
                // groups can be renamed.
                if (m is null || m.Type != "group") return Results.NotFound();
                if (!CanManage(m, user)) return Results.Forbid();
                if (Validate.Name(req.Name) is not null)
                    return Results.BadRequest(new { error = "Informe o nome do grupo (até 80 caracteres)." });
                // The name is stored trimmed, the same way it is stored at creation.
                c.Execute("UPDATE conversations SET name = @name WHERE id = @id", new { name = req.Name.Trim(), id });
                await SystemMessage(c, store, notifier, id, user.UserId(), $"{user.FindFirstValue(ClaimTypes.GivenName)} renomeou o grupo para \"{req.Name.Trim()}\"");
                return Results.Ok();
            });

        // Adicionar pessoas ao grupo (dono ou admin).
        api.MapPost("/conversations/{id:long}/members",
            async (long id, MembersRequest req, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                if (m is null || m.Type != "group") return Results.NotFound();
                if (!CanManage(m, user)) return Results.Forbid();

                // The ids of current members are read so they can be removed from the request
                // below.
                var existing = store.MemberIds(c, id);
                // ActiveUserIds drops inactive users and duplicates, and Except drops people who
                // are already members. When nothing is left, the handler answers 200 with no
                // system message and no event.
                var ids = ActiveUserIds(c, req.UserIds).Except(existing).ToList();
                if (ids.Count == 0) return Results.Ok();

                // Sets cleared_before and last_read to the conversation's last message id as it
                // was at the membership lookup. If that id is 120, the newcomer sees messages from
                // 121 on and has nothing unread from before joining.
                foreach (var u in ids)
                    // Quem entra agora só vê daqui para frente.
                    c.Execute(
                        """
                        INSERT INTO members (conversation_id, user_id, cleared_before, last_read, joined_at) VALUES (@id, @u, @last, @last, @now)
                        """, new { id, u, last = m.LastMessageId, now = Clock.Now() });

                // Display names of the users just added, joined with commas into the system
                // message text.
                var names = c.Query<string>(
                    "SELECT display_name FROM users WHERE id IN @added", new { added = ids });
                await SystemMessage(c, store, notifier, id, user.UserId(),
                    $"{user.FindFirstValue(ClaimTypes.GivenName)} adicionou {string.Join(", ", names)}");
                return Results.Ok();
            });

        // Remover alguém do grupo. Com o próprio id o usuário sai por conta própria.
        api.MapDelete("/conversations/{id:long}/members/{userId:long}",
            async (long id, long userId, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                using var c = store.Open();
                var me = user.UserId();
                var m = store.GetMembership(c, id, me);
                if (m is null || m.Type != "group") return Results.NotFound();
                // Any member may remove themselves, but removing someone else requires owner role
                // or admin.
                if (userId != me && !CanManage(m, user)) return Results.Forbid();

                // The display name is read before the delete so the system message can name the
                // person.
                var name = c.ExecuteScalar<string>("SELECT display_name FROM users WHERE id = @userId", new { userId });
                // Zero deleted rows means the target was not a member of this group, which gives
                // 404.
                if (c.Execute("DELETE FROM members WHERE conversation_id = @id AND user_id = @userId", new { id, userId }) == 0)
                    return Results.NotFound();

                var remaining = store.MemberIds(c, id);
                // When the last member leaves, the messages and the conversation are deleted and
                // no system message is written. Otherwise, if no owner is left, the member with
                // the earliest joined_at becomes owner, with the lowest user_id breaking ties.
                if (remaining.Count == 0)
                {
                    store.PurgeMessages(c, id);
                    c.Execute("DELETE FROM conversations WHERE id = @id", new { id });
                }
                else
                {
                    // Sem dono nunca: o mais antigo assume se não sobrou dono.
                    if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM members WHERE conversation_id = @id AND role = 'owner'", new { id }) == 0)
                        c.Execute(
                            """
                            UPDATE members SET role = 'owner'
                            WHERE conversation_id = @id AND user_id = (SELECT user_id FROM members WHERE conversation_id = @id ORDER BY joined_at, user_id LIMIT 1)
                            """, new { id });
                    // Leaving uses the removed person's name; a removal by someone else names the
                    // acting user and the removed user.
                    var text = userId == me
                        ? $"{name} saiu do grupo"
                        : $"{user.FindFirstValue(ClaimTypes.GivenName)} removeu {name}";
                    await SystemMessage(c, store, notifier, id, me, text);
                }
                // The removed user is no longer in MemberIds, so they are notified separately, and
                // this happens even when the group was deleted.
                await notifier.ToUsers([userId], "conversationRemoved", new { id });
                return Results.Ok();
            });

        // Promover ou tirar um dono do grupo (dono ou admin).
        api.MapPost("/conversations/{id:long}/owners/{userId:long}",
            async (long id, long userId, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                if (m is null || m.Type != "group") return Results.NotFound();
                if (!CanManage(m, user)) return Results.Forbid();

                // Toggles the role: 'owner' becomes 'member', and any other role becomes 'owner'.
                c.Execute(
                    "UPDATE members SET role = CASE role WHEN 'owner' THEN 'member' ELSE 'owner' END WHERE conversation_id = @id AND user_id = @userId",
                    new { id, userId });
                // An ownership change sends only an event; no system message is stored.
                await notifier.ToUsers(store.MemberIds(c, id), "conversationUpdated", new { id });
                return Results.Ok();
            });

        // Dono e admin podem excluir o grupo inteiro (some para todos).
        api.MapDelete("/conversations/{id:long}",
            async (long id, ClaimsPrincipal user, ChatStore store, Notifier notifier, HttpContext http) =>
            {
                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                if (m is null || m.Type != "group") return Results.NotFound();
                if (!CanManage(m, user)) return Results.Forbid();
                // Member ids are read before the delete so everyone who was in the group can still
                // be notified.
                var ids = store.MemberIds(c, id);

                // Auditing happens before the purge and delete so ConversationLabel can still read
                // the group's name.
                Audit.Log(c, http, "grupo.excluido", ConversationLabel(c, id), null);
                store.PurgeMessages(c, id);
                c.Execute("DELETE FROM conversations WHERE id = @id", new { id });
                await notifier.ToUsers(ids, "conversationRemoved", new { id });
                return Results.Ok();
            });

        // The optional ?before= value is passed to GetMessages with a fixed page size of 50.
        api.MapGet("/conversations/{id:long}/messages",
            (long id, long? before, ClaimsPrincipal user, ChatStore store) =>
            {
                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                if (m is null) return Results.NotFound();
                return Results.Ok(store.GetMessages(c, m, before, 50));
            });

        api.MapPost("/conversations/{id:long}/messages",
            (long id, SendRequest req, ClaimsPrincipal user, ChatStore store) =>
            {
                // A null body becomes null and a blank one becomes empty, and both give 400.
                var body = req.Body?.Trim();
                if (string.IsNullOrEmpty(body)) return Results.BadRequest(new { error = "Mensagem vazia." });
                if (body.Length > MaxBody)
                    return Results.BadRequest(new { error = $"A mensagem passa de {MaxBody} caracteres." });

                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                if (m is null) return Results.NotFound();
                // Posting in a broadcast conversation needs the "broadcast" claim equal to "1".
                // The refusal is a JSON 403 carrying a message, unlike the bodyless Forbid used
                // elsewhere.
                if (m.Type == "broadcast" && user.FindFirstValue("broadcast") != "1")
                    return Results.Json(new { error = "Somente administradores ou usuários autorizados enviam comunicados." }, statusCode: 403);

                // Priority 1 is kept only for broadcast messages; every other case is stored as 0.
                var priority = m.Type == "broadcast" && req.Priority == 1 ? 1 : 0;
                // A client id that is blank or longer than 64 characters is dropped, and the
                // message is still sent without it.
                var clientId = string.IsNullOrWhiteSpace(req.ClientId) || req.ClientId.Length > 64 ? null : req.ClientId;
                var mid = store.InsertMessage(c, id, user.UserId(), "text", body,
                    priority: priority, clientId: clientId, replyToId: req.ReplyToId);
                // The response is the message as stored and read back, not the request echoed.
                return Results.Ok(store.GetMessage(c, mid));
            });

        api.MapPost("/conversations/{id:long}/files",
            async (long id, HttpRequest request, ClaimsPrincipal user, ChatStore store, ServerOptions options) =>
            {
                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                if (m is null) return Results.NotFound();
                // The broadcast rule matches the text endpoint, but here the refusal is a plain
                // Forbid.
                if (m.Type == "broadcast" && user.FindFirstValue("broadcast") != "1") return Results.Forbid();
                if (!request.HasFormContentType)
                    return Results.BadRequest(new { error = "Envie o arquivo como formulário." });

                var form = await request.ReadFormAsync();
                // Only the first file in the form is used; any other files are ignored.
                var file = form.Files.FirstOrDefault();
                if (file is null || file.Length == 0)
                    return Results.BadRequest(new { error = "Arquivo vazio." });
                // The multiplication uses long arithmetic. With MaxUploadMb 20 the limit is
                // 20971520 bytes, and a file one byte larger is rejected.
                if (file.Length > options.MaxUploadMb * 1024L * 1024L)
                    return Results.BadRequest(new { error = $"O arquivo passa do limite de {options.MaxUploadMb} MB." });

                // GetFileName removes any directory part from the client's name. The name is kept
                // only as metadata, because the file on disk is named by GUID.
                var originalName = Path.GetFileName(file.FileName);
                if (string.IsNullOrWhiteSpace(originalName)) originalName = "arquivo";
                // Keeps the last 200 characters so the extension survives; a 250-character name
                // loses its first 50.
                if (originalName.Length > 200) originalName = originalName[^200..];
                // The type comes only from the file name's extension, not from the content or the
                // Content-Type the client sent.
                var contentType = ContentTypes.TryGetContentType(originalName, out var guessed)
                    ? guessed : "application/octet-stream";
                // The "N" format gives 32 hex digits with no dashes, used as the name on disk.
                var storedName = Guid.NewGuid().ToString("N");

                // The file is written and its stream closed before the database row is inserted.
                await using (var target = System.IO.File.Create(Path.Combine(options.FilesDirectory, storedName)))
                    await file.CopyToAsync(target);

                var fileId = c.ExecuteScalar<long>(
                    """
                    INSERT INTO files (stored_name, original_name, content_type, size, uploader_id, created_at)
                    VALUES (@storedName, @originalName, @contentType, @size, @uploader, @now);
                    SELECT last_insert_rowid();
                    """,
                    new { storedName, originalName, contentType, size = file.Length, uploader = user.UserId(), now = Clock.Now() });

                // Texto que acompanha o arquivo (legenda), se houver.
                var body = form["body"].ToString().Trim();
                // A missing or non-numeric replyToId becomes null instead of failing the upload.
                long? replyTo = long.TryParse((string?)form["replyToId"], out var rt) ? rt : null;
                // A blank caption is stored as null, and a caption longer than MaxBody is
                // truncated instead of rejected.
                var mid = store.InsertMessage(c, id, user.UserId(), "file",
                    body.Length == 0 ? null : body[..Math.Min(body.Length, MaxBody)],
                    fileId: fileId, replyToId: replyTo);
                return Results.Ok(store.GetMessage(c, mid));
            });

        api.MapPost("/conversations/{id:long}/read",
            async (long id, ReadRequest req, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                using var c = store.Open();
                var me = user.UserId();

                // The read mark only moves forward and is capped at the conversation's last
                // message. With last_read 10, a request for 50 and last message 40, the mark
                // becomes 40. A request for 5 updates no row.
                var advanced = c.Execute(
                    """
                    UPDATE members SET last_read = MIN(@messageId, (SELECT last_message_id FROM conversations WHERE id = @id))
                    WHERE conversation_id = @id AND user_id = @me AND last_read < @messageId
                    """, new { id, me, messageId = req.MessageId });

                // Other members are told only when the mark actually moved, so repeated or older
                // reads send no event; they get the stored mark, not the requested id.
                if (advanced > 0)
                    await notifier.ToUsers(store.MemberIds(c, id), "read", new { conversationId = id, userId = me, messageId = store.GetMembership(c, id, me)!.LastRead });

                // Confirmações de entrega pendentes até essa mensagem.
                var pending = c.Query<long>(
                    """
                    SELECT d.message_id FROM deliveries d JOIN messages m ON m.id = d.message_id
                    WHERE d.user_id = @me AND d.delivered_at IS NULL AND m.conversation_id = @id AND m.id <= @messageId
                    """, new { me, id, messageId = req.MessageId });
                // Undelivered rows up to the requested id, which is not the capped mark, go to
                // Acknowledge. Each triple it returns sends a delivered event to that message's
                // sender.
                foreach (var (conversationId, messageId, senderId) in store.Acknowledge(c, me, pending))
                    await notifier.ToUsers([senderId], "delivered", new { messageId, conversationId });

                return Results.Ok();
            });

        // Apaga o histórico só deste lado.
        api.MapPost("/conversations/{id:long}/clear",
            async (long id, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                if (m is null) return Results.NotFound();
                // Hides everything up to the last message id seen at the membership lookup, and
                // raises last_read to at least that id. With last_read 30 and last message 45,
                // both values become 45, so cleared messages do not count as unread.
                c.Execute(
                    "UPDATE members SET cleared_before = @last, last_read = MAX(last_read, @last) WHERE conversation_id = @id AND user_id = @me",
                    new { last = m.LastMessageId, id, me = user.UserId() });
                // Only the caller's own sessions are told, because the other members' history is
                // unchanged.
                await notifier.ToUsers([user.UserId()], "cleared", new { conversationId = id });
                return Results.Ok();
            });

        // Apaga as mensagens do outro lado também (dono do grupo ou admin).
        api.MapPost("/conversations/{id:long}/purge",
            async (long id, ClaimsPrincipal user, ChatStore store, Notifier notifier, HttpContext http) =>
            {
                using var c = store.Open();
                var m = store.GetMembership(c, id, user.UserId());
                if (m is null) return Results.NotFound();
                // Admins may purge any conversation the caller belongs to; otherwise only the
                // owner of a group may purge it.
                var allowed = user.IsAdmin() || (m.Type == "group" && m.Role == "owner");
                if (!allowed) return Results.Forbid();

                // Messages are purged but the conversation and its members stay, so every member
                // receives the cleared event.
                store.PurgeMessages(c, id);
                Audit.Log(c, http, "conversa.apagada.para.todos", ConversationLabel(c, id), null);
                await notifier.ToUsers(store.MemberIds(c, id), "cleared", new { conversationId = id });
                return Results.Ok();
            });

        // Apagar uma mensagem (só o autor, ou admin). Não apaga mensagem de sistema.
        api.MapDelete("/messages/{id:long}",
            async (long id, ClaimsPrincipal user, ChatStore store, Notifier notifier, HttpContext http) =>
            {
                using var c = store.Open();
                var msg = store.GetMessage(c, id);
                // A deleted message, a missing message or a conversation the caller is not in all
                // give 404.
                if (msg is null || msg.Deleted || store.GetMembership(c, msg.ConversationId, user.UserId()) is null)
                    return Results.NotFound();
                // Admins may delete other people's messages, but only in conversations they belong
                // to, because of the check above.
                if (msg.SenderId != user.UserId() && !user.IsAdmin()) return Results.Forbid();
                // System messages are checked after permission, so a non-author gets 403 before
                // reaching this 400.
                if (msg.Kind == "system") return Results.BadRequest();

                // Passing the message id limits PurgeMessages to this one message.
                store.PurgeMessages(c, msg.ConversationId, id);
                // The audit detail uses the message loaded before the purge, naming its body or,
                // when there is no body, its file name.
                Audit.Log(c, http, "mensagem.apagada",
                    ConversationLabel(c, msg.ConversationId), $"de {msg.SenderName}: {msg.Body ?? msg.File?.Name}");
                await notifier.ToUsers(store.MemberIds(c, msg.ConversationId), "messageDeleted",
                    new { conversationId = msg.ConversationId, messageId = id });
                return Results.Ok();
            });

        // Editar o texto de uma mensagem (só o autor). Conteúdo de arquivo não muda.
        api.MapPut("/messages/{id:long}",
            async (long id, EditRequest req, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                // The body may stay null, which the checks below treat as empty.
                var body = req.Body?.Trim();
                using var c = store.Open();
                var before = store.GetMessage(c, id);
                if (before is null || before.Deleted || store.GetMembership(c, before.ConversationId, user.UserId()) is null)
                    return Results.NotFound();
                // Only the author may edit, and admins are not exempt; system messages cannot be
                // edited.
                if (before.SenderId != user.UserId() || before.Kind == "system") return Results.Forbid();
                // Text messages need a body, but a file message may be edited to empty, which
                // removes its caption.
                if (string.IsNullOrEmpty(body) && before.Kind == "text")
                    return Results.BadRequest(new { error = "Mensagem vazia." });
                // A null body makes the lifted comparison false, so it passes this check.
                if (body?.Length > MaxBody)
                    return Results.BadRequest(new { error = $"A mensagem passa de {MaxBody} caracteres." });

                // Texto idêntico não conta como edição.
                if (body == (before.Body ?? "")) return Results.Ok(before);

                // The new body and its mentions are saved in one transaction. An empty body is
                // stored as NULL, and SaveMentions receives the new text.
                using (var tx = c.BeginTransaction())
                {
                    c.Execute("UPDATE messages SET body = @body, edited_at = @now WHERE id = @id",
                        new { body = string.IsNullOrEmpty(body) ? null : body, now = Clock.Now(), id }, tx);
                    ChatStore.SaveMentions(c, tx, id, before.ConversationId, body);
                    tx.Commit();
                }
                // The message is read back so the event and the response carry its stored state
                // after the edit.
                var updated = store.GetMessage(c, id);
                await notifier.ToUsers(store.MemberIds(c, before.ConversationId), "messageUpdated", updated);
                return Results.Ok(updated);
            });

        // Reagir ou tirar a reação (alterna).
        api.MapPost("/messages/{id:long}/reactions",
            async (long id, ReactRequest req, ClaimsPrincipal user, ChatStore store, Notifier notifier) =>
            {
                // The emoji must match an entry in Emojis exactly; a missing emoji also gives 400.
                if (!Emojis.Contains(req.Emoji)) return Results.BadRequest(new { error = "Reação inválida." });

                using var c = store.Open();
                var msg = store.GetMessage(c, id);
                // System messages are reported as not found here, not as a bad request.
                if (msg is null || msg.Deleted || msg.Kind == "system" || store.GetMembership(c, msg.ConversationId, user.UserId()) is null)
                    return Results.NotFound();

                // The reaction is a toggle: the same emoji twice adds it and then removes it.
                // Different emojis from the same user can exist side by side.
                var removed = c.Execute("DELETE FROM reactions WHERE message_id = @id AND user_id = @me AND emoji = @emoji",
                    new { id, me = user.UserId(), emoji = req.Emoji });
                if (removed == 0)
                    c.Execute("INSERT INTO reactions (message_id, user_id, emoji, created_at) VALUES (@id, @me, @emoji, @now)",
                        new { id, me = user.UserId(), emoji = req.Emoji, now = Clock.Now() });

                // Reloaded so the event shows the message with its reactions after the change.
                var updated = store.GetMessage(c, id);
                await notifier.ToUsers(store.MemberIds(c, msg.ConversationId), "messageUpdated", updated);
                return Results.Ok(updated);
            });

        api.MapGet("/files/{id:long}",
            (long id, bool? download, ClaimsPrincipal user, ChatStore store, ServerOptions options) =>
            {
                using var c = store.Open();
                // The joins return the file only when it is attached to a non-deleted message in a
                // conversation the caller belongs to, and that message comes after the caller's
                // cleared_before. When no row matches, the default tuple has a null StoredName.
                var file = c.QuerySingleOrDefault<(string? StoredName, string OriginalName, string ContentType)>(
                    """
                    SELECT f.stored_name, f.original_name, f.content_type
                    FROM files f
                    JOIN messages m ON m.file_id = f.id AND m.deleted = 0
                    JOIN members mb ON mb.conversation_id = m.conversation_id AND mb.user_id = @me AND m.id > mb.cleared_before
                    WHERE f.id = @id
                    """, new { id, me = user.UserId() });
                if (file.StoredName is null) return Results.NotFound();

                var path = Path.Combine(options.FilesDirectory, file.StoredName);
                // A database row whose file is missing on disk also answers 404.
                if (!System.IO.File.Exists(path)) return Results.NotFound();

                // Imagem abre na própria página; o resto vira download.
                var inline = download != true && InlineTypes.Contains(file.ContentType);
                // A download name sends the file as an attachment, while null lets the browser
                // display it; download=true forces an attachment even for images. Range processing
                // lets clients request parts of the file.
                return Results.File(path, file.ContentType, inline ? null : file.OriginalName, enableRangeProcessing: true);
            });

        api.MapGet("/search", (string q, ClaimsPrincipal user, ChatStore store) =>
        {
            // A query shorter than two characters after trimming returns an empty list without
            // touching the database.
            if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2)
                return Results.Ok(Array.Empty<MessageDto>());
            using var c = store.Open();
            return Results.Ok(store.Search(c, user.UserId(), q.Trim()));
        });
    }

    /// <summary>Dono ou admin gerencia o grupo.</summary>
    private static bool CanManage(ChatStore.Membership m, ClaimsPrincipal user) =>
        m.Role == "owner" || user.IsAdmin();

    /// <summary>Um rótulo humano para a conversa, usado nos registros de auditoria.</summary>
    public static string ConversationLabel(SqliteConnection c, long id) =>
        c.ExecuteScalar<string>(
            """
            SELECT CASE c.type
                     WHEN 'direct' THEN 'conversa ' || (SELECT group_concat(u.username, ' e ') FROM members m JOIN users u ON u.id = m.user_id WHERE m.conversation_id = c.id)
                     WHEN 'broadcast' THEN 'Comunicados'
                     ELSE 'grupo ' || c.name END
            FROM conversations c WHERE c.id = @id
            """, new { id }) ?? $"conversa {id}";

    private static List<long> ActiveUserIds(SqliteConnection c, long[]? ids) =>
        ids is { Length: > 0 }
            ? c.Query<long>("SELECT id FROM users WHERE active = 1 AND id IN @ids", new { ids = ids.Distinct().ToArray() }).ToList()
            : [];

    /// <summary>
    /// Stores the text as a "system" message sent by the acting user, then sends
    /// conversationUpdated to whoever is a member at that moment. That means users just added are
    /// included and users just removed are not.
    /// </summary>
    private static async Task SystemMessage(SqliteConnection c, ChatStore store, Notifier notifier, long conversationId, long actorId, string text)
    {
        store.InsertMessage(c, conversationId, actorId, "system", text);
        await notifier.ToUsers(store.MemberIds(c, conversationId), "conversationUpdated", new { id = conversationId });
    }
}
