/*
 * Immutable records carrying users, file attachments and replied-to messages to clients.
 */
namespace RalviLor.Server.Chat;

/// <summary>
/// Timestamps such as LastSeen and LastLoginAt are carried as strings.
/// </summary>
public sealed record UserDto(long Id, string Username, string DisplayName, string Department, string StatusText, string Role, bool CanBroadcast, bool Active, bool Online,
    string LastSeen, string LastIp, string LastMachine, string LastWindowsUser, string LastClient, string LastLoginAt,
    string Status, string Presence, string WindowsAccount);
public sealed record FileDto(long Id, string Name, long Size, string ContentType);
public sealed record ReplyDto(long Id, long SenderId, string SenderName, string Body, string? FileName, bool Deleted);
