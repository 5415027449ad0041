/*
 * Immutable positional records that carry the input of chat requests: renaming, direct and group
 * chats, member lists, sending and editing messages.
 */
namespace RalviLor.Server.Chat;

public sealed record RenameRequest(string Name);
public sealed record DirectRequest(long UserId);
public sealed record GroupRequest(string Name, long[] MemberIds);
public sealed record MembersRequest(long[] UserIds);
/// <summary>
/// Only Body is required; Priority defaults to 0, and ClientId and ReplyToId are null when omitted.
/// </summary>
public sealed record SendRequest(string Body, int Priority = 0, string? ClientId = null, long? ReplyToId = null);
public sealed record EditRequest(string Body);
