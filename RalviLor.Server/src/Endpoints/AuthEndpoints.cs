/*
 * Serves the HTTP API for first-run setup, password login and logout, the signed-in user's
 * profile, presence and password, the active user list, and Windows (Negotiate) sign-in and
 * account linking. Setup, password login and Windows login finish the same way: RecordLogin stores
 * the client IP and time, an audit entry is written, and a persistent "Cookies" sign-in is issued
 * from UserRow.ToPrincipal. ValidatePrincipal ties cookies to the users table by rejecting any
 * cookie whose user is missing or inactive, or whose "stamp" claim differs from the row's security
 * stamp. Because of that check, writing a new stamp, as the password change does, ends every
 * cookie that still carries the old one. CreateUser adds a user inside the caller's transaction
 * and enrolls them in the broadcast conversations.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Dapper;
using Microsoft.Data.Sqlite;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;

namespace RalviLor.Server.Endpoints;

public static class AuthEndpoints
{
    /// <summary>
    /// Loads the user named by the NameIdentifier claim and rejects the cookie when no row matches;
    /// otherwise it rebuilds the principal only when the claims have drifted from the row.
    /// </summary>
    public static async Task ValidatePrincipal(CookieValidatePrincipalContext ctx)
    {
        var db = ctx.HttpContext.RequestServices.GetRequiredService<Db>();
        var id = ctx.Principal?.FindFirstValue(ClaimTypes.NameIdentifier);
        using var c = db.Open();
        // A principal without a NameIdentifier claim skips the query and is rejected below.
        var user = id is null ? null : c.QuerySingleOrDefault<UserRow>(UserRow.Select + " FROM users WHERE id = @id", new { id = long.Parse(id) });
        // A plain string comparison, so a cookie with no "stamp" claim is rejected unless the
        // row's stamp is also null.
        if (user is null || user.Active == 0 || user.SecurityStamp != ctx.Principal!.FindFirstValue("stamp"))
        {
            ctx.RejectPrincipal();
            // Signing out as well as rejecting makes the response clear the cookie, so the browser
            // stops sending it.
            await ctx.HttpContext.SignOutAsync("Cookies");
            return;
        }
        // Se o nome, papel ou permissão mudaram, refaz o cookie discretamente.
        if (user.DisplayName != ctx.Principal!.FindFirstValue(ClaimTypes.GivenName) ||
            user.Role != ctx.Principal!.FindFirstValue(ClaimTypes.Role) ||
            (user.CanBroadcast == 1 || user.Role == "admin" ? "1" : "0") != ctx.Principal!.FindFirstValue("broadcast"))
        {
            // The expected broadcast claim is "1" for any admin even when can_broadcast is 0. For
            // example, an admin row with can_broadcast 0 still compares against "1". ShouldRenew
            // makes the handler write the rebuilt cookie in this response.
            ctx.ReplacePrincipal(user.ToPrincipal());
            ctx.ShouldRenew = true;
        }
    }

    public static void MapAuthEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api");

        // needsSetup is true only while the users table has zero rows, and each feature flag is
        // true only when its setting is exactly "1".
        api.MapGet("/setup/status", (Db db) =>
        {
            using var c = db.Open();
            var empty = c.ExecuteScalar<long>("SELECT COUNT(*) FROM users") == 0;
            return Results.Ok(new { needsSetup = empty, companyName = db.GetSetting("company_name") ?? "RalviLor", allowSignup = db.GetSetting("allow_signup") == "1", windowsLogin = db.GetSetting("windows_login") == "1" });
        });

        api.MapPost("/setup", async (SetupRequest req, Db db, HttpContext http) =>
        {
            // The ?? chain returns the first error found, checking username, then display name,
            // then password.
            if ((Validate.Username(req.Username) ?? Validate.Name(req.DisplayName) ?? Validate.Password(req.Password)) is { } err)
                return Results.BadRequest(new { error = err });
            using var c = db.Open();
            using var tx = c.BeginTransaction();
            // The count runs inside the transaction, so setup is refused with 409 once any user
            // exists; returning early disposes the transaction without committing.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM users", transaction: tx) > 0)
                return Results.Conflict(new { error = "O sistema já foi configurado." });
            CreateUser(c, tx, req.Username, req.DisplayName, req.Password, null, "admin", true);
            // A blank or whitespace company name is stored as "Minha empresa"; otherwise the
            // trimmed value is stored.
            c.Execute("INSERT OR REPLACE INTO settings (key, value) VALUES ('company_name', @name)", new { name = string.IsNullOrWhiteSpace(req.CompanyName) ? "Minha empresa" : req.CompanyName.Trim() }, tx);
            tx.Commit();
            // The read happens after the commit and looks up the trimmed username, because
            // CreateUser stored it trimmed.
            var user = c.QuerySingle<UserRow>(UserRow.Select + " FROM users WHERE username = @u", new { u = req.Username.Trim() });
            RecordLogin(c, user.Id, http);
            Audit.Log(c, user.Id, user.Username, "configuracao.inicial", null, "administrador criado", ClientIp(http));
            await http.SignInAsync("Cookies", user.ToPrincipal(), new AuthenticationProperties { IsPersistent = true });
            return Results.Ok();
        });

        api.MapPost("/auth/login", async (LoginRequest req, Db db, LoginThrottle throttle, HttpContext http) =>
        {
            var key = $"{req.Username?.Trim().ToLowerInvariant()}|{http.Connection.RemoteIpAddress}";
            // The block is checked before any database work, so a blocked key never reaches
            // password verification.
            if (throttle.IsBlocked(key))
                return Results.Json(new { error = "Muitas tentativas. Aguarde alguns minutos." }, statusCode: 429);
            using var c = db.Open();
            var user = c.QuerySingleOrDefault<UserRow>(UserRow.Select + " FROM users WHERE username = @u", new { u = req.Username?.Trim() ?? "" });
            // An unknown user, an inactive user and a wrong password all return the same 401
            // message; only the audit entry records that the account was deactivated.
            if (user is null || user.Active == 0 || !Passwords.Verify(req.Password ?? "", user.PasswordHash))
            {
                throttle.Fail(key);
                RalviLor.Server.Data.Audit.Log(c, user?.Id, req.Username?.Trim(), "login.falhou", null, user is { Active: 0 } ? "usuário desativado" : "usuário ou senha inválidos", ClientIp(http));
                return Results.Json(new { error = "Usuário ou senha inválidos." }, statusCode: 401);
            }
            throttle.Success(key);
            RecordLogin(c, user.Id, http);
            RalviLor.Server.Data.Audit.Log(c, user.Id, user.Username, "login", null, "usuário e senha", ClientIp(http));
            await http.SignInAsync("Cookies", user.ToPrincipal(), new AuthenticationProperties { IsPersistent = true });
            return Results.Ok();
        });

        // A logout audit entry is written only for an authenticated caller, but the cookie is
        // cleared in every case.
        api.MapPost("/auth/logout", async (HttpContext http, Db db) =>
        {
            if (http.User.Identity?.IsAuthenticated ?? false)
                using (var c = db.Open()) RalviLor.Server.Data.Audit.Log(c, http, "logout");
            await http.SignOutAsync("Cookies");
            return Results.Ok();
        });

        var me = api.MapGroup("/me").RequireAuthorization();

        me.MapGet("", (ClaimsPrincipal principal, Db db, Presence presence) =>
        {
            using var c = db.Open();
            var user = c.QuerySingle<UserRow>(UserRow.Select + " FROM users WHERE id = @id", new { id = principal.UserId() });
            return Results.Ok(new { user = user.ToDto(presence), companyName = db.GetSetting("company_name") ?? "RalviLor", windowsLogin = db.GetSetting("windows_login") == "1" });
        });

        me.MapPut("", async (ProfileRequest req, ClaimsPrincipal principal, Db db, Notifier notifier) =>
        {
            if (Validate.Name(req.DisplayName) is { } err)
                return Results.BadRequest(new { error = err });
            using var c = db.Open();
            // A blank status becomes NULL; otherwise it is trimmed and cut to 120 characters, so a
            // 150-character status keeps its first 120.
            c.Execute("UPDATE users SET display_name = @name, status_text = @status WHERE id = @id",
                new { name = req.DisplayName.Trim(), status = string.IsNullOrWhiteSpace(req.StatusText) ? null : req.StatusText.Trim()[..Math.Min(req.StatusText.Trim().Length, 120)], id = principal.UserId() });
            // Clients receive only the id and must fetch the updated profile themselves.
            await notifier.ToAll("userUpdated", new { id = principal.UserId() });
            return Results.Ok();
        });

        me.MapPut("/presence", async (PresenceRequest req, ClaimsPrincipal principal, Db db, Presence presence, Notifier notifier) =>
        {
            // Only values in Presence.ManualStates can be chosen; anything else gets 400.
            if (!Chat.Presence.ManualStates.Contains(req.Presence))
                return Results.BadRequest(new { error = "Status inválido." });
            string status;
            // The connection is closed in its own block before awaiting the broadcast, so it is
            // not held across the notification.
            using (var c = db.Open())
            {
                c.Execute("UPDATE users SET presence = @p WHERE id = @id", new { p = req.Presence, id = principal.UserId() });
                // The reply and the broadcast carry the status computed by presence.StatusOf, not
                // req.Presence as sent.
                status = presence.StatusOf(principal.UserId(), req.Presence);
            }
            await notifier.ToAll("presence", new { userId = principal.UserId(), online = presence.IsOnline(principal.UserId()), status });
            return Results.Ok(new { presence = status });
        });

        me.MapPost("/password", async (ChangePasswordRequest req, ClaimsPrincipal principal, Db db, HttpContext http) =>
        {
            using var c = db.Open();
            var user = c.QuerySingle<UserRow>(UserRow.Select + " FROM users WHERE id = @id", new { id = principal.UserId() });
            // The current password is checked before the new one is validated, so a wrong current
            // password is reported first.
            if (!Passwords.Verify(req.Current ?? "", user.PasswordHash))
                return Results.BadRequest(new { error = "A senha atual está incorreta." });
            if (Validate.Password(req.Password) is { } err)
                return Results.BadRequest(new { error = err });
            // The new stamp makes ValidatePrincipal reject cookies issued with the old one, and
            // signing in again rebuilds this session's cookie from the updated row.
            user.SecurityStamp = Passwords.NewStamp();
            c.Execute("UPDATE users SET password_hash = @hash, security_stamp = @stamp WHERE id = @id",
                new { hash = Passwords.Hash(req.Password), stamp = user.SecurityStamp, id = user.Id });
            RalviLor.Server.Data.Audit.Log(c, http, "senha.alterada", user.Username, "pelo próprio usuário");
            await http.SignInAsync("Cookies", user.ToPrincipal(), new AuthenticationProperties { IsPersistent = true });
            return Results.Ok();
        });

        // Lists only active users, sorted by display name, and requires a signed-in caller.
        api.MapGet("/users", (Db db, Presence presence) =>
        {
            using var c = db.Open();
            return c.Query<UserRow>(UserRow.Select + " FROM users WHERE active = 1 ORDER BY display_name")
                .Select(u => u.ToDto(presence));
        }).RequireAuthorization();
    }

    public static void MapWindowsLogin(this WebApplication app)
    {
        app.MapPost("/api/auth/windows", async (HttpContext http, Db db) =>
        {
            // The endpoint answers 403 unless the windows_login setting is exactly "1".
            if (db.GetSetting("windows_login") != "1")
                return Results.Json(new { error = "O login com o Windows está desativado." }, statusCode: 403);
            // When the Negotiate handshake has not finished, ChallengeAsync has already written
            // the challenge response, so Results.Empty leaves it in place for the client to
            // answer.
            if (await WindowsAccountAsync(http) is not { } account)
                return Results.Empty;
            using var c = db.Open();
            // The account is matched case-insensitively, and only against active users.
            var user = c.QuerySingleOrDefault<UserRow>(UserRow.Select + " FROM users WHERE windows_account = @account COLLATE NOCASE AND active = 1", new { account });
            // The 404 includes the detected account so the client can show which account to link.
            if (user is null)
                return Results.Json(new { error = "Sua conta do Windows ainda não está vinculada. Entre com usuário e senha e vincule em Meu perfil.", windowsAccount = account }, statusCode: 404);
            RecordLogin(c, user.Id, http);
            RalviLor.Server.Data.Audit.Log(c, user.Id, user.Username, "login", null, "conta do Windows " + account, ClientIp(http));
            await http.SignInAsync("Cookies", user.ToPrincipal(), new AuthenticationProperties { IsPersistent = true });
            return Results.Ok();
        });

        // Authorization is limited to the Cookies scheme, so http.User is the cookie user, and a
        // Negotiate identity alone does not pass.
        app.MapPost("/api/me/windows", async (HttpContext http, Db db, Notifier notifier) =>
        {
            if (await WindowsAccountAsync(http) is not { } account)
                return Results.Empty;
            using var c = db.Open();
            // The query looks for another user already linked to the same account in any letter
            // case; the caller's own row is excluded, so relinking the same account succeeds.
            var dono = c.ExecuteScalar<string>("SELECT username FROM users WHERE windows_account = @account COLLATE NOCASE AND id <> @id", new { account, id = http.User.UserId() });
            if (dono is not null)
                return Results.Conflict(new { error = $"A conta {account} já está vinculada ao usuário {dono}." });
            c.Execute("UPDATE users SET windows_account = @account WHERE id = @id", new { account, id = http.User.UserId() });
            RalviLor.Server.Data.Audit.Log(c, http, "windows.vinculado", account);
            await notifier.ToAll("userUpdated", new { id = http.User.UserId() });
            return Results.Ok(new { account });
        }).RequireAuthorization(new Microsoft.AspNetCore.Authorization.AuthorizeAttribute { AuthenticationSchemes = "Cookies" });

        app.MapDelete("/api/me/windows", async (HttpContext http, Db db, Notifier notifier) =>
        {
            using var c = db.Open();
            // Clears the link unconditionally, so it also succeeds when no account was linked.
            c.Execute("UPDATE users SET windows_account = NULL WHERE id = @id", new { id = http.User.UserId() });
            RalviLor.Server.Data.Audit.Log(c, http, "windows.desvinculado");
            await notifier.ToAll("userUpdated", new { id = http.User.UserId() });
            return Results.Ok();
        }).RequireAuthorization();
    }

    /// <summary>Pede autenticação NTLM/Kerberos e devolve a conta (servidor\\usuario), ou null se o desafio não foi resolvido.</summary>
    private static async Task<string?> WindowsAccountAsync(HttpContext http)
    {
        // Returns the Negotiate identity name when authentication succeeded with a non-empty name;
        // otherwise it issues the challenge and returns null.
        var result = await http.AuthenticateAsync("Negotiate");
        if (result.Succeeded && result.Principal?.Identity?.Name is { Length: > 0 } account)
            return account;
        await http.ChallengeAsync("Negotiate");
        return null;
    }

    public static string? ClientIp(HttpContext http)
    {
        var ip = http.Connection.RemoteIpAddress;
        if (ip is null) return null;
        return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
    }

    /// <summary>Registra o último acesso do usuário (quando e de qual endereço IP).</summary>
    public static void RecordLogin(SqliteConnection c, long userId, HttpContext http)
        => c.Execute("UPDATE users SET last_ip = @ip, last_login_at = @now WHERE id = @userId",
            new { ip = ClientIp(http), now = Clock.Now(), userId });

    /// <summary>Cria o usuário e o inclui nas conversas de difusão; devolve o id criado.</summary>
    public static long CreateUser(SqliteConnection c, SqliteTransaction tx, string username, string displayName, string password, string? department, string role, bool canBroadcast)
    {
        // The insert and last_insert_rowid() run as one command, so the new id comes back from the
        // same call. Username and display name are trimmed, a blank department becomes NULL, and
        // canBroadcast is stored as 1 or 0.
        var id = c.ExecuteScalar<long>(
            @"INSERT INTO users (username, display_name, department, password_hash, role, can_broadcast, security_stamp, created_at)
VALUES (@username, @displayName, @department, @hash, @role, @canBroadcast, @stamp, @now);
SELECT last_insert_rowid();",
            new { username = username.Trim(), displayName = displayName.Trim(), department = string.IsNullOrWhiteSpace(department) ? null : department.Trim(), hash = Passwords.Hash(password), role, canBroadcast = canBroadcast ? 1 : 0, stamp = Passwords.NewStamp(), now = Clock.Now() }, tx);
        // Todos pertencem à difusão.
        c.Execute(@"INSERT OR IGNORE INTO members (conversation_id, user_id, joined_at)
SELECT id, @id, @now FROM conversations WHERE type = 'broadcast'", new { id, now = Clock.Now() }, tx);
        // Both statements use tx, so the broadcast memberships commit or roll back together with
        // the user row; INSERT OR IGNORE skips any membership row that conflicts with one already
        // there.
        return id;
    }
}
