/*
 * Immutable positional records that carry the inputs for reactions, read markers, user creation
 * and updates, password resets and a company-name setting.
 */
namespace RalviLor.Server.Chat;

public sealed record ReactRequest(string Emoji);
public sealed record ReadRequest(long MessageId);
public sealed record CreateUserRequest(string Username, string DisplayName, string Password, string Department, string Role, bool CanBroadcast);
/// <summary>
/// WindowsAccount is the only optional parameter; callers that omit it get null.
/// </summary>
public sealed record UpdateUserRequest(string DisplayName, string Department, string Role, bool CanBroadcast, bool Active, string? WindowsAccount = null);
public sealed record ResetPasswordRequest(string Password);
public sealed record SettingsRequest(string CompanyName);
