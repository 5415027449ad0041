/*
 * Reads and writes conversations, messages, reactions, mentions and delivery records in SQLite
 * through Dapper. Queries that return messages share the MessageSelect text, read the results as
 * MessageRow values and pass them to ToDtos, which runs one batched query each for reactions,
 * mentions and quoted replies before building MessageDto values. InsertMessage writes the message,
 * its mentions, delivery rows and an outbox row in one transaction and then signals the
 * dispatcher; Acknowledge later stamps those delivery rows, and a message counts as delivered once
 * none of them stay open. Most methods use a connection the caller opened, while ListConversations
 * opens and disposes its own. A member's cleared_before id hides older messages from paging,
 * search, unread counts and the last-message preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using RalviLor.Server.Data;

namespace RalviLor.Server.Chat;

/// <summary>
/// All conversation and message operations. One connection per call (pooled).
/// </summary>
public sealed partial class ChatStore
{
    private readonly Db db;
    /// <summary>
    /// Supplies the online flag and presence status shown for direct-chat peers and for member
    /// lists.
    /// </summary>
    private readonly Presence presence;
    private readonly ServerOptions options;
    private readonly DeliveryDispatcher dispatcher;

    public ChatStore(Db db, Presence presence, ServerOptions options, DeliveryDispatcher dispatcher)
    {
        this.db = db;
        this.presence = presence;
        this.options = options;
        this.dispatcher = dispatcher;
    }

    /// <summary>
    /// Returns a connection from db for the methods below that take a SqliteConnection; the caller
    /// disposes it, as ListConversations does with its own.
    /// </summary>
    public SqliteConnection Open()
    {
        return db.Open();
    }

    /// <summary>Membership row (or null when the user is not a member).</summary>
    public Membership? GetMembership(SqliteConnection c, long conversationId, long userId)
    {
        // One row carries both the member's own bounds (cleared_before, last_read) and the
        // conversation's type and last_message_id. QuerySingleOrDefault throws if a user has more
        // than one members row for the conversation.
        return c.QuerySingleOrDefault<Membership>(
            @"SELECT c.id AS ConversationId, c.type, m.role, m.cleared_before AS ClearedBefore, m.last_read AS LastRead,
       c.last_message_id AS LastMessageId
FROM members m JOIN conversations c ON c.id = m.conversation_id
WHERE m.conversation_id = @conversationId AND m.user_id = @userId",
            new { conversationId, userId });
    }

    /// <summary>
    /// Unlike Members, this returns every members row with no filter on the user's active flag.
    /// </summary>
    public List<long> MemberIds(SqliteConnection c, long conversationId)
    {
        return c.Query<long>("SELECT user_id FROM members WHERE conversation_id = @conversationId",
            new { conversationId }).ToList();
    }

    /// <summary>
    /// Callers append their own JOIN, WHERE and ORDER clauses to this text. The left joins keep
    /// messages whose sender or file row is gone, leaving SenderName or FileId null. Pending counts
    /// deliveries still lacking delivered_at, so it is 0 both when every recipient has acknowledged
    /// and when no deliveries were created, as with system messages.
    /// </summary>
    private const string MessageSelect =
@"SELECT m.id, m.conversation_id AS ConversationId, m.sender_id AS SenderId, u.display_name AS SenderName,
       m.kind, m.body, m.priority, m.deleted, m.created_at AS CreatedAt,
       f.id AS FileId, f.original_name AS FileName, f.size AS FileSize, f.content_type AS FileType,
       m.client_id AS ClientId, m.edited_at AS EditedAt, m.reply_to_id AS ReplyToId,
       (SELECT COUNT(*) FROM deliveries d WHERE d.message_id = m.id AND d.delivered_at IS NULL) AS Pending
FROM messages m
LEFT JOIN users u ON u.id = m.sender_id
LEFT JOIN files f ON f.id = m.file_id";

    /// <summary>
    /// SQLite integers arrive as long, which is why Priority and Deleted are longs and Deleted is
    /// compared with 1.
    /// </summary>
    private sealed class MessageRow
    {
        public long Id { get; set; }
        public long ConversationId { get; set; }
        public long SenderId { get; set; }
        public string? SenderName { get; set; }
        public string Kind { get; set; } = "";
        public string? Body { get; set; }
        public long Priority { get; set; }
        public long Deleted { get; set; }
        public string CreatedAt { get; set; } = "";
        public long? FileId { get; set; }
        public string? FileName { get; set; }
        public long? FileSize { get; set; }
        public string? FileType { get; set; }
        public string? ClientId { get; set; }
        public long Pending { get; set; }
        public string? EditedAt { get; set; }
        public long? ReplyToId { get; set; }

        /// <summary>
        /// A deleted message keeps its id, sender, time and mentions but loses its body, file, edit
        /// time and reactions. Pending == 0 becomes the delivered flag. A missing sender name falls
        /// back to a fixed placeholder, and a missing content type falls back to
        /// application/octet-stream.
        /// </summary>
        public MessageDto ToDto(ReplyDto? reply, ReactionDto[] reactions, long[] mentions)
        {
            return new MessageDto(
                Id, ConversationId, SenderId, SenderName ?? "Usuário removido", Kind,
                Deleted == 1 ? null : Body, (int)Priority, Deleted == 1, CreatedAt, ClientId,
                Pending == 0,
                FileId == null || Deleted == 1 ? null : new FileDto(FileId.Value, FileName!, FileSize.GetValueOrDefault(), FileType ?? "application/octet-stream"),
                Deleted == 1 ? null : EditedAt, reply,
                Deleted == 1 ? Array.Empty<ReactionDto>() : reactions, mentions);
        }
    }

    /// <summary>Load messages for a row set, resolving quoted replies (also soft-deleted) in a second query.</summary>
    public MessageDto? GetMessage(SqliteConnection c, long id)
    {
        // The row is chosen by id alone, with no membership or cleared_before filter; the result
        // is null when no message has this id.
        return ToDtos(c, c.Query<MessageRow>(MessageSelect + " WHERE m.id = @id", new { id })).FirstOrDefault();
    }

    /// <summary>
    /// Enriches a whole batch with three extra queries instead of three per row, and keeps the
    /// input order in the output.
    /// </summary>
    private static List<MessageDto> ToDtos(SqliteConnection c, IEnumerable<MessageRow> source)
    {
        // Materialised once so the source is enumerated a single time and its ids can be gathered.
        var rows = source.ToList();
        if (rows.Count == 0)
        {
            return new List<MessageDto>();
        }

        var ids = rows.Select(r => r.Id).ToArray();
        // Because rows come ordered by created_at and GroupBy keeps first-seen order, emoji groups
        // appear in order of first reaction and user ids in reaction order. For example, (A,5),
        // (B,7), (A,9) becomes A:[5,9], B:[7].
        var reactions = c.Query<(long MessageId, string Emoji, long UserId)>(
                "SELECT message_id, emoji, user_id FROM reactions WHERE message_id IN @ids ORDER BY created_at",
                new { ids })
            .GroupBy(r => r.MessageId)
            .ToDictionary(g => g.Key,
                g => g.GroupBy(r => r.Emoji).Select(e => new ReactionDto(e.Key, e.Select(x => x.UserId).ToArray())).ToArray());
        var mentions = c.Query<(long MessageId, long UserId)>(
                "SELECT message_id, user_id FROM mentions WHERE message_id IN @ids", new { ids })
            .GroupBy(r => r.MessageId).ToDictionary(g => g.Key, g => g.Select(x => x.UserId).ToArray());
        // Distinct means two messages quoting the same message cause a single lookup.
        var replyIds = rows.Where(r => r.ReplyToId != null).Select(r => r.ReplyToId!.Value).Distinct().ToArray();
        // A quoted body longer than 200 characters is cut to its first 200 plus an ellipsis, so a
        // 250-character body becomes 201 characters. A deleted quoted message keeps its id and
        // sender but shows no body or file name.
        var replies = replyIds.Length == 0
            ? new Dictionary<long, ReplyDto>()
            : c.Query<(long Id, long SenderId, string? SenderName, string? Body, string? FileName, long Deleted)>(
                    @"SELECT m.id, m.sender_id, u.display_name, m.body, f.original_name, m.deleted
FROM messages m LEFT JOIN users u ON u.id = m.sender_id LEFT JOIN files f ON f.id = m.file_id
WHERE m.id IN @replyIds", new { replyIds })
                .ToDictionary(r => r.Id, r => new ReplyDto(r.Id, r.SenderId, r.SenderName ?? "Usuário removido",
                    r.Deleted == 1 ? null : r.Body is { Length: > 200 } b ? b[..200] + "…" : r.Body,
                    r.Deleted == 1 ? null : r.FileName, r.Deleted == 1));

        // When the quoted id is not found among the reply rows, the reply is built with sender 0,
        // an empty name and the deleted flag set, so the client still sees that a quote exists.
        return rows.Select(r => r.ToDto(
            r.ReplyToId is { } rid ? replies.GetValueOrDefault(rid) ?? new ReplyDto(rid, 0, "", null, null, true) : null,
            reactions.GetValueOrDefault(r.Id) ?? Array.Empty<ReactionDto>(),
            mentions.GetValueOrDefault(r.Id) ?? Array.Empty<long>())).ToList();
    }

    /// <summary>Page of messages, oldest-first. <paramref name="before"/> is an exclusive cursor.</summary>
    public List<MessageDto> GetMessages(SqliteConnection c, Membership m, long? before, int limit)
    {
        // Rows are read newest-first with LIMIT, so the page holds the newest `limit` messages
        // strictly between cleared_before and the cursor. A null cursor becomes long.MaxValue,
        // meaning no upper bound. Example: cleared 10, before 50, limit 20 gives ids 49 down to
        // 30, if all exist.
        var rows = c.Query<MessageRow>(
            MessageSelect +
            @" WHERE m.conversation_id = @conversationId AND m.id > @cleared AND m.id < @before
ORDER BY m.id DESC LIMIT @limit",
            new { conversationId = m.ConversationId, cleared = m.ClearedBefore, before = before ?? long.MaxValue, limit });
        // Reverse restores oldest-first order, so the first message's id is the next exclusive
        // cursor for older pages.
        return ToDtos(c, rows.Reverse());
    }

    /// <summary>Full-text-ish search across the conversations a user belongs to (text and file names).</summary>
    public List<MessageDto> Search(SqliteConnection c, long userId, string term)
    {
        // Backslashes are escaped first so the escapes added for % and _ are not doubled again.
        // Together with ESCAPE '\' the term matches literally as a substring; for example, 50%_x
        // becomes %50\%\_x%.
        var pattern = "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // The join to members limits results to the user's conversations and their cleared_before
        // bound. The newest 50 matches are returned newest-first, without the reversal GetMessages
        // applies.
        return ToDtos(c, c.Query<MessageRow>(
            MessageSelect + @"
JOIN members mb ON mb.conversation_id = m.conversation_id AND mb.user_id = @userId
WHERE m.id > mb.cleared_before AND m.deleted = 0 AND m.kind <> 'system'
  AND (m.body LIKE @pattern ESCAPE '\' OR f.original_name LIKE @pattern ESCAPE '\')
ORDER BY m.id DESC LIMIT 50", new { userId, pattern }));
    }

    /// <summary>
    /// Insert a message, advance the conversation's last_message_id and create deliveries for all
    /// other members (not for system messages). Signals the dispatcher so pushes go out.
    /// A repeated clientId returns the existing message id (safe to retry after a lost connection).
    /// </summary>
    public long InsertMessage(SqliteConnection c, long conversationId, long senderId, string kind,
        string? body, long? fileId = null, int priority = 0, string? clientId = null, long? replyToId = null)
    {
        // The duplicate check is keyed by sender and client id and runs before the transaction
        // starts.
        if (clientId != null)
        {
            var existing = c.ExecuteScalar<long?>(
                "SELECT id FROM messages WHERE sender_id = @senderId AND client_id = @clientId",
                new { senderId, clientId });
            if (existing != null)
            {
                return existing.Value;
            }
        }

        // One timestamp is shared by the message row and its outbox row.
        var now = Clock.Now();
        using var tx = c.BeginTransaction();
        // The reply_to_id subquery stores NULL when the quoted id does not exist or belongs to
        // another conversation, so a reply never points outside its conversation.
        // last_insert_rowid in the same command returns the new id.
        var id = c.ExecuteScalar<long>(
            @"INSERT INTO messages (conversation_id, sender_id, kind, body, file_id, priority, client_id, reply_to_id, created_at)
VALUES (@conversationId, @senderId, @kind, @body, @fileId, @priority, @clientId,
        (SELECT id FROM messages WHERE id = @replyToId AND conversation_id = @conversationId), @now);
SELECT last_insert_rowid();",
            new { conversationId, senderId, kind, body, fileId, priority, clientId, replyToId, now }, tx);
        if (kind != "system")
        {
            // Must run after the insert, because SaveMentions reads the sender from the new
            // message row to exclude it.
            SaveMentions(c, tx, id, conversationId, body);
        }
        c.Execute("UPDATE conversations SET last_message_id = @id WHERE id = @conversationId",
            new { id, conversationId }, tx);
        // Moving the sender's last_read to their own message keeps it out of their unread count.
        c.Execute("UPDATE members SET last_read = @id WHERE conversation_id = @conversationId AND user_id = @senderId",
            new { id, conversationId, senderId }, tx);
        if (kind != "system")
        {
            // Recipients are fixed at insert time, one open delivery per other member, so users
            // who join later get no delivery for this message.
            c.Execute(
                @"INSERT INTO deliveries (message_id, user_id)
SELECT @id, user_id FROM members WHERE conversation_id = @conversationId AND user_id <> @senderId",
                new { id, conversationId, senderId }, tx);
        }
        // The outbox row is part of the same transaction, and Signal runs only after Commit, so
        // the row is already committed when the dispatcher is woken.
        c.Execute("INSERT INTO outbox (message_id, created_at) VALUES (@id, @now)", new { id, now }, tx);
        tx.Commit();
        dispatcher.Signal();
        return id;
    }

    /// <summary>
    /// Replace a message's mention set. @todos (or @all) mentions every conversation
    /// member (groups only); the sender is never mentioned.
    /// </summary>
    public static void SaveMentions(SqliteConnection c, SqliteTransaction tx, long messageId, long conversationId,
        string? body)
    {
        // Deleting first makes the call a full replacement, so an edited body that drops every
        // mention ends with none.
        c.Execute("DELETE FROM mentions WHERE message_id = @messageId", new { messageId }, tx);
        if (string.IsNullOrEmpty(body) || !body.Contains('@'))
        {
            return;
        }
        // Names are lowercased and deduplicated, so @Team.Lead and @team.lead give one entry,
        // team.lead.
        var names = MentionPattern().Matches(body).Select(m => m.Groups[1].Value.ToLowerInvariant()).Distinct()
            .ToList();
        if (names.Count == 0)
        {
            return;
        }
        // Either keyword sets the everyone flag, which the query below honours only for group
        // conversations.
        var everyone = names.Contains("todos") || names.Contains("all");
        // Usernames are compared lowercased against current members only, and unknown names match
        // nothing. INSERT OR IGNORE skips pairs already present, such as a user matched both by
        // name and by the everyone flag, and the sender is excluded using the stored sender_id.
        c.Execute(
            @"INSERT OR IGNORE INTO mentions (message_id, user_id)
SELECT @messageId, u.id FROM members mb JOIN users u ON u.id = mb.user_id
JOIN conversations cv ON cv.id = mb.conversation_id
WHERE mb.conversation_id = @conversationId
  AND (lower(u.username) IN @names OR (@everyone = 1 AND cv.type = 'group'))
  AND u.id <> (SELECT sender_id FROM messages WHERE id = @messageId)",
            new { messageId, conversationId, names, everyone = everyone ? 1 : 0 }, tx);
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![\w.@])@([A-Za-z0-9._-]{3,40})")]
    private static partial System.Text.RegularExpressions.Regex MentionPattern();

    /// <summary>Messages sent to <paramref name="userId"/> that were not acknowledged (used at login).</summary>
    public List<MessageDto> PendingFor(SqliteConnection c, long userId)
    {
        // Oldest first and capped at 500; anything beyond stays pending for a later call.
        return ToDtos(c, c.Query<MessageRow>(
            MessageSelect + @"
JOIN deliveries d ON d.message_id = m.id AND d.user_id = @userId AND d.delivered_at IS NULL
ORDER BY m.id LIMIT 500", new { userId }));
    }

    /// <summary>Mark messages of <paramref name="userId"/> as delivered; returns messages now fully delivered.</summary>
    public List<(long ConversationId, long MessageId, long SenderId)> Acknowledge(SqliteConnection c, long userId, IEnumerable<long> messageIds)
    {
        // Duplicate ids are dropped, and at most 1000 are handled per call; the rest are ignored.
        var ids = messageIds.Distinct().Take(1000).ToArray();
        if (ids.Length == 0)
        {
            return new List<(long, long, long)>();
        }
        var now = Clock.Now();
        // Only this user's still-open rows change, so ids that were already acknowledged or were
        // never addressed to the user change nothing.
        var changes = c.Execute(
            "UPDATE deliveries SET delivered_at = @now WHERE user_id = @userId AND delivered_at IS NULL AND message_id IN @ids",
            new { now, userId, ids });
        // When no row changed, the second query is skipped and an empty list is returned.
        if (changes == 0)
        {
            return new List<(long, long, long)>();
        }
        // A message is returned once no delivery row for it remains without delivered_at.
        return c.Query<(long, long, long)>(
            @"SELECT m.conversation_id, m.id, m.sender_id FROM messages m
WHERE m.id IN @ids AND NOT EXISTS (SELECT 1 FROM deliveries d WHERE d.message_id = m.id AND d.delivered_at IS NULL)",
            new { ids }).ToList();
    }

    /// <summary>Conversation list for a user, ordered by the client-sort key. Includes the other
    /// participant's presence for direct chats.</summary>
    public List<ConversationDto> ListConversations(long userId, long? onlyId = null)
    {
        // Opens its own connection, unlike the methods that take one from the caller.
        using var c = db.Open();
        // Unread counts only messages above the greater of last_read and cleared_before that are
        // from others, not deleted and not system; for example, last_read 40 and cleared 55 counts
        // ids above 55. Unread mentions use the same bound.
        var rows = c.Query(
            @"SELECT c.id, c.type, c.name, c.created_at, c.last_message_id, m.role, m.cleared_before, m.last_read,
       (SELECT COUNT(*) FROM members x WHERE x.conversation_id = c.id) AS member_count,
       (SELECT COUNT(*) FROM messages x
         WHERE x.conversation_id = c.id AND x.id > MAX(m.last_read, m.cleared_before)
           AND x.sender_id <> @userId AND x.deleted = 0 AND x.kind <> 'system') AS unread,
       (SELECT COUNT(*) FROM mentions mn JOIN messages x ON x.id = mn.message_id
         WHERE mn.user_id = @userId AND x.conversation_id = c.id AND x.id > MAX(m.last_read, m.cleared_before) AND x.deleted = 0) AS unread_mentions
FROM members m JOIN conversations c ON c.id = m.conversation_id
WHERE m.user_id = @userId AND (@onlyId IS NULL OR c.id = @onlyId)", new { userId, onlyId }).ToList();

        // For each of the user's direct conversations this finds the other member. ToDictionary
        // throws if a direct conversation has two other members.
        var peers = c.Query(
            @"SELECT m.conversation_id, u.id, u.display_name, u.department, u.status_text, u.presence
FROM members m JOIN users u ON u.id = m.user_id
JOIN conversations c ON c.id = m.conversation_id AND c.type = 'direct'
WHERE m.user_id <> @userId AND m.conversation_id IN (SELECT conversation_id FROM members WHERE user_id = @userId)",
            new { userId }).ToDictionary(p => (long)p.conversation_id);

        var list = new List<ConversationDto>();
        foreach (var row in rows)
        {
            long id = row.id;
            long last = row.last_message_id;
            long cleared = row.cleared_before;
            var type = (string)row.type;
            var title = (string)(row.name ?? "");
            string? peerProfile = null;
            long? peerId = null;
            bool? online = null;
            string? peerStatus = null;

            if (type == "direct")
            {
                // A direct conversation with no other member row is left out of the list.
                if (!peers.TryGetValue(id, out var peer))
                {
                    continue;
                }
                peerId = (long)peer.id;
                title = (string)peer.display_name;
                // The profile's own status replaces the department once set.
                peerProfile = (string?)peer.status_text ?? (string?)peer.department;
                online = presence.IsOnline(peerId.Value);
                peerStatus = presence.StatusOf(peerId.Value, (string?)peer.presence);
            }
            else if (type == "broadcast")
            {
                peerProfile = "Avisos para toda a empresa";
            }

            // The preview is loaded only when the last message is newer than the cleared point.
            // Otherwise it is null, and the sort key falls back to the conversation's creation
            // time.
            var lastMessage = last > cleared ? GetMessage(c, last) : null;
            // The sort key is the last message's CreatedAt or the conversation's created_at, and
            // it is later compared ordinally as a string.
            list.Add(new ConversationDto(
                id, type, title, peerProfile, peerId, online, peerStatus,
                (string)row.role, (int)row.unread, (int)row.member_count,
                lastMessage, lastMessage?.CreatedAt ?? (string)row.created_at, (int)row.unread_mentions));
        }
        // Broadcast keeps its pinned top place while a notice is unread; then everything sorts by
        // recent activity.
        return list.OrderByDescending(x => x.Type == "broadcast" && x.Unread > 0)
            .ThenByDescending(x => x.SortKey, StringComparer.Ordinal).ToList();
    }

    public List<MemberDto> Members(SqliteConnection c, long conversationId)
    {
        // Only active users are listed. role = 'owner' evaluates to 1 or 0, so sorting it
        // descending puts owners first, then everyone else by display name.
        return c.Query(
                @"SELECT u.id, u.display_name, u.department, m.role, m.last_read, u.presence, u.username
FROM members m JOIN users u ON u.id = m.user_id
WHERE m.conversation_id = @conversationId AND u.active = 1
ORDER BY m.role = 'owner' DESC, u.display_name", new { conversationId })
            .Select(r => new MemberDto((long)r.id, (string)r.display_name, (string?)r.department,
                (string)r.role, presence.IsOnline((long)r.id), (long)r.last_read,
                presence.StatusOf((long)r.id, (string?)r.presence), (string?)r.username))
            .ToList();
    }

    /// <summary>Delete messages (and their files) of a conversation. onlyMessageId = deleting for everyone.</summary>
    public void PurgeMessages(SqliteConnection c, long conversationId, long? onlyMessageId = null)
    {
        // Collect stored files first, best-effort delete from disk afterwards.
        var files = c.Query<(long Id, string StoredName)>(
            @"SELECT f.id, f.stored_name FROM messages m JOIN files f ON f.id = m.file_id
WHERE m.conversation_id = @conversationId AND (@onlyMessageId IS NULL OR m.id = @onlyMessageId)",
            new { conversationId, onlyMessageId }).ToList();
        // All row changes commit together, and files are removed from disk only after the commit,
        // so a rollback leaves them in place.
        using (var tx = c.BeginTransaction())
        {
            // Purging a whole conversation removes its message rows. Deleting a single message
            // instead leaves a row flagged deleted with the same id, so replies that quote it show
            // it as deleted.
            if (onlyMessageId == null)
            {
                c.Execute("DELETE FROM messages WHERE conversation_id = @conversationId", new { conversationId }, tx);
            }
            else
            {
                c.Execute(
                    "UPDATE messages SET deleted = 1, body = NULL, file_id = NULL WHERE id = @onlyMessageId",
                    new { onlyMessageId }, tx);
                c.Execute("DELETE FROM reactions WHERE message_id = @onlyMessageId; DELETE FROM mentions WHERE message_id = @onlyMessageId",
                    new { onlyMessageId }, tx);
            }
            foreach (var file in files)
            {
                // File rows are removed inside the same transaction, after the messages that
                // referenced them were deleted or cleared.
                c.Execute("DELETE FROM files WHERE id = @Id", new { file.Id }, tx);
            }
            tx.Commit();
        }
        foreach (var file in files)
        {
            try
            {
                // An IOException, for example a file already gone, is ignored so disk cleanup
                // cannot undo or fail the committed purge; other exception types still propagate.
                File.Delete(Path.Combine(options.FilesDirectory, file.StoredName));
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Filled by GetMembership. GetMessages uses ClearedBefore as an exclusive lower bound on
    /// message ids.
    /// </summary>
    public sealed class Membership
    {
        public long ConversationId { get; set; }
        public string Type { get; set; } = "";
        public string Role { get; set; } = "";
        public long ClearedBefore { get; set; }
        public long LastRead { get; set; }
        public long LastMessageId { get; set; }
    }
}
