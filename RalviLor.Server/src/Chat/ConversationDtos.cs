/*
 * Defines immutable records for chat data: a conversation entry can embed its last message, and a
 * message can carry reaction entries.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using RalviLor.Server.Chat;

namespace RalviLor.Server.Chat;

/// <summary>
/// Record equality compares the UserIds array by reference, so two reactions with equal ids in
/// separate arrays are unequal.
/// </summary>
public sealed record ReactionDto(string Emoji, long[] UserIds);

/// <summary>
/// CreatedAt and EditedAt are held as strings rather than date types, so callers must do any
/// parsing or ordering.
/// </summary>
public sealed record MessageDto(
    long Id, long ConversationId, long SenderId, string SenderName,
    string Kind, string Body, int Priority, bool Deleted, string CreatedAt, string ClientId, bool Delivered,
    FileDto? File,
    string? EditedAt,
    ReplyDto? Reply,
    ReactionDto[]? Reactions,
    long[]? Mentions);

public sealed record MemberDto(long Id, string DisplayName, string Department, string Role, bool Online, long LastRead, string Status, string Username);

/// <summary>
/// One entry of the conversation list; Online and PeerStatus are set only for direct chats.
/// </summary>
public sealed record ConversationDto(long Id, string Type, string Title, string? PeerProfile, long? PeerId, bool? Online,
    string? PeerStatus, string Role, int Unread, int MemberCount, MessageDto? LastMessage, string SortKey, int UnreadMentions);
