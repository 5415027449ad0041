/*
 * Holds one row of the users table. Dapper fills it through the aliases in Select, which callers
 * complete with their own FROM clause. The row can become a UserDto for API responses, which
 * merges in live presence, or a cookie ClaimsPrincipal for sign-in.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using RalviLor.Server.Chat;

namespace RalviLor.Server.Endpoints;

/// <summary>Linha completa de users usada nos endpoints administrativos.</summary>
public sealed class UserRow
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Department { get; set; }
    public string? StatusText { get; set; }
    public string PasswordHash { get; set; } = "";
    public string Role { get; set; } = "user";
    /// <summary>
    /// SQLite stores these flags as integers. The conversions below treat only 1 as true and any
    /// other value as false.
    /// </summary>
    public long CanBroadcast { get; set; }
    public long Active { get; set; }
    public string SecurityStamp { get; set; } = "";
    public string? LastSeen { get; set; }
    public string? LastIp { get; set; }
    public string? LastMachine { get; set; }
    public string? LastWindowsUser { get; set; }
    public string? LastClient { get; set; }
    public string? LastLoginAt { get; set; }
    public string Presence { get; set; } = "available";
    public string? WindowsAccount { get; set; }

    /// <summary>
    /// Online state comes from the live Presence service. The stored presence is passed both to
    /// StatusOf and unchanged as its own field.
    /// </summary>
    public UserDto ToDto(Presence presence) => new(
        Id, Username, DisplayName, Department, StatusText, Role,
        CanBroadcast == 1, Active == 1, presence.IsOnline(Id), LastSeen,
        LastIp, LastMachine, LastWindowsUser, LastClient, LastLoginAt,
        presence.StatusOf(Id, Presence),
        Presence, WindowsAccount);

    public ClaimsPrincipal ToPrincipal()
    {
        // The "stamp" claim carries the current security_stamp. The broadcast claim is "1" for
        // every admin, even one whose can_broadcast is 0.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, Id.ToString()),
            new(ClaimTypes.Name, Username),
            new(ClaimTypes.GivenName, DisplayName),
            new(ClaimTypes.Role, Role),
            new("stamp", SecurityStamp),
            new("broadcast", CanBroadcast == 1 || Role == "admin" ? "1" : "0")
        };
        return new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme));
    }

    /// <summary>
    /// The aliases match the property names. Dapper matches columns to properties without regard to
    /// case, so id, username, role, active and presence need no alias.
    /// </summary>
    public const string Select = """
SELECT id, username, display_name AS DisplayName, department, status_text AS StatusText, password_hash AS PasswordHash,
       role, can_broadcast AS CanBroadcast, active, security_stamp AS SecurityStamp, last_seen AS LastSeen,
       last_ip AS LastIp, last_machine AS LastMachine, last_windows_user AS LastWindowsUser, last_client AS LastClient,
       last_login_at AS LastLoginAt, presence, windows_account AS WindowsAccount
""";
}
