/*
 * Immutable record with value equality that holds the login, retention and backup settings
 * together.
 */
namespace RalviLor.Server.Chat;

public sealed record PolicyRequest(bool WindowsLogin, int RetentionDays, bool BackupEnabled, int BackupHour, int BackupKeep);
