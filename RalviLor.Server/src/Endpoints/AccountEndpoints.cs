/*
 * Maps the account-related HTTP endpoints: self-registration, the support-assisted password reset
 * flow, a session listing, and admin-only tools for reset codes and the signup switch. A reset
 * starts at /auth/forgot, which stores a request code for the day. Support then derives a master
 * code from the reset_secret setting, the username, the request code and the day. /auth/reset
 * accepts the password only when that master code matches. The allow_signup setting written by
 * /admin/signup is the gate that /auth/register checks first.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.HttpResults;
using RalviLor.Server;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;
using static RalviLor.Server.Endpoints.AuthEndpoints;

namespace RalviLor.Server.Endpoints;

public static class AccountEndpoints
{
    public static void MapAccountEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api");

        // Registration is refused with 403 unless allow_signup is exactly "1", so a missing or "0"
        // setting keeps signup closed. Validation stops at the first problem found, checking
        // username, then display name, then password.
        api.MapPost("/auth/register", async Task<IResult> (RegisterRequest req, Db db, HttpContext http, Notifier notifier) =>
        {
            if (db.GetSetting("allow_signup") != "1")
                return Results.Json(new { error = "O cadastro está desativado. Peça uma conta ao administrador." }, statusCode: 403);
            var problem = Validate.Username(req.Username) ?? Validate.Name(req.DisplayName) ?? Validate.Password(req.Password);
            if (problem is not null) return Results.BadRequest(new { error = problem });

            using var conn = db.Open();
            // An empty users table means initial setup has not been done, so self-registration
            // cannot create the first account.
            if (conn.ExecuteScalar<long>("SELECT COUNT(*) FROM users") == 0)
                return Results.BadRequest(new { error = "Faça a configuração inicial primeiro." });
            if (conn.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE username = @u", new { u = req.Username.Trim() }) > 0)
                return Results.Conflict(new { error = "Esse usuário já existe. Escolha outro ou use \"Esqueci a senha\"." });

            using var transaction = conn.BeginTransaction();
            CreateUser(conn, transaction, req.Username, req.DisplayName, req.Password, req.Department, "user", false);
            // The transaction is committed before the user is read back, so the QuerySingle below
            // sees the new row by its trimmed username.
            transaction.Commit();

            var user = conn.QuerySingle<UserRow>("""
                SELECT id, username, display_name AS DisplayName, department, status_text AS StatusText, password_hash AS PasswordHash,
                       role, can_broadcast AS CanBroadcast, active, security_stamp AS SecurityStamp, last_seen AS LastSeen,
                       last_ip AS LastIp, last_machine AS LastMachine, last_windows_user AS LastWindowsUser, last_client AS LastClient,
                       last_login_at AS LastLoginAt, presence, windows_account AS WindowsAccount
                FROM users WHERE username = @u
                """, new { u = req.Username.Trim() });
            RecordLogin(conn, user.Id, http);
            Audit.Log(conn, user.Id, user.Username, "usuario.cadastrado", user.Username, "autocadastro", ClientIp(http));
            // Signs the new account in right away with a persistent cookie, then tells all
            // connected clients to refresh that user.
            await http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, user.ToPrincipal(), new AuthenticationProperties { IsPersistent = true });
            await notifier.ToAll("userUpdated", new { id = user.Id });
            return Results.Ok();
        });

        api.MapPost("/auth/forgot", (ForgotRequest req, Db db, HttpContext http) =>
        {
            // The request code is generated before the lookup and returned whether or not the
            // username exists, so an unknown or inactive user gets the same 200 response but
            // nothing is stored.
            var code = MasterCodes.NewRequestCode();
            using var conn = db.Open();
            var userId = conn.ExecuteScalar<long?>("SELECT id FROM users WHERE username = @u AND active = 1", new { u = req.Username?.Trim() ?? "" });
            if (userId is not null)
            {
                var today = MasterCodes.Today();
                var sent = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM password_resets WHERE user_id = @userId AND day = @today", new { userId, today });
                // Caps stored requests at ten per user per MasterCodes.Today() day, so the
                // eleventh request that day gets 429.
                if (sent >= 10)
                    return Results.Json(new { error = "Muitas solicitações hoje. Fale com o suporte." }, statusCode: 429);
                conn.Execute("""
                    INSERT INTO password_resets (user_id, request_code, day, created_at, ip, machine)
                    VALUES (@userId, @code, @today, @now, @ip, @machine)
                    """, new { userId, code, today, now = Clock.Now(), ip = ClientIp(http), machine = Trim(req.Machine, 80) });
                // The audit target is the request code itself, which support can later match
                // against the admin listing.
                Audit.Log(conn, userId, req.Username.Trim(), "senha.solicitacao", code, Trim(req.Machine, 80), ClientIp(http));
            }
            return Results.Ok(new { requestCode = code, day = DateTime.Now.ToString("dd/MM/yyyy") });
        });

        api.MapPost("/auth/reset", (ResetRequest req, Db db, HttpContext http) =>
        {
            var problem = Validate.Password(req.Password);
            if (problem is not null) return Results.BadRequest(new { error = problem });

            using var conn = db.Open();
            // A default tuple comes back when no row matches, which leaves Id at 0. Only the
            // newest unused request for today with this normalized code is considered.
            var attempt = conn.QuerySingleOrDefault<(long Id, long UserId, string Username, long Attempts)>("""
                SELECT r.id, r.user_id, u.username, r.attempts FROM password_resets r JOIN users u ON u.id = r.user_id
                WHERE u.username = @u AND u.active = 1 AND r.request_code = @code AND r.day = @today AND r.used_at IS NULL
                ORDER BY r.id DESC LIMIT 1
                """, new { u = req.Username?.Trim() ?? "", code = NormalizeRequest(req.RequestCode), today = MasterCodes.Today() });
            if (attempt.Id == 0)
                return Results.BadRequest(new { error = "Código inválido ou vencido. Os códigos valem só no dia em que foram gerados." });
            // Each wrong master code adds one attempt below, so the fifth failure locks this
            // request and a new one must be generated.
            if (attempt.Attempts >= 5)
                return Results.BadRequest(new { error = "Tentativas esgotadas. Gere uma nova solicitação." });

            var expected = MasterCodes.Compute(db.GetSetting("reset_secret"), attempt.Username, req.RequestCode, MasterCodes.Today());
            if (!MasterCodes.Matches(expected, req.MasterCode))
            {
                conn.Execute("UPDATE password_resets SET attempts = attempts + 1 WHERE id = @Id", new { attempt.Id });
                Audit.Log(conn, attempt.UserId, attempt.Username, "senha.codigo.invalido", req.RequestCode, null, ClientIp(http));
                return Results.BadRequest(new { error = "Código inválido ou vencido. Os códigos valem só no dia em que foram gerados." });
            }

            // The new hash and a fresh security stamp are written in the same transaction that
            // marks the request used, so a code cannot be reused after a successful change.
            using var transaction = conn.BeginTransaction();
            conn.Execute("UPDATE users SET password_hash = @hash, security_stamp = @stamp WHERE id = @UserId",
                new { hash = Passwords.Hash(req.Password), stamp = Passwords.NewStamp(), attempt.UserId }, transaction: transaction);
            conn.Execute("UPDATE password_resets SET used_at = @now WHERE id = @Id", new { now = Clock.Now(), attempt.Id }, transaction: transaction);
            transaction.Commit();
            Audit.Log(conn, attempt.UserId, attempt.Username, "senha.alterada", attempt.Username, "com código de liberação do suporte", ClientIp(http));
            return Results.Ok();
        });

        // Open to any authenticated user, for any user id, and returns only the listed session
        // fields.
        api.MapGet("/users/{id:long}/sessions", (long id, Sessions sessions)
            => sessions.ForUser(id).Select(s => new { s.Ip, s.Machine, s.WindowsUser, s.Client, s.Since }))
            .RequireAuthorization();

        // Everything under /api/admin requires the "admin" role.
        var admin = app.MapGroup("/api/admin").RequireAuthorization(p => p.RequireRole("admin"));
        admin.MapGet("/password-requests", (Db db) =>
        {
            using var conn = db.Open();
            var secret = db.GetSetting("reset_secret");
            // Lists today's unused requests newest first. Each master code is computed from the
            // row's own Day column with the secret read once for the whole list.
            return conn.Query<(long Id, string Username, string DisplayName, string RequestCode, string Day, string CreatedAt, string Ip, string Machine)>("""
                SELECT r.id, u.username, u.display_name, r.request_code, r.day, r.created_at, r.ip, r.machine
                FROM password_resets r JOIN users u ON u.id = r.user_id
                WHERE r.used_at IS NULL AND r.day = @today ORDER BY r.id DESC
                """, new { today = MasterCodes.Today() }).Select(r => new
                {
                    r.Id, r.Username, r.DisplayName, r.RequestCode, r.CreatedAt, r.Ip, r.Machine,
                    MasterCode = MasterCodes.Compute(secret, r.Username, r.RequestCode, r.Day)
                });
        });
        admin.MapPost("/master-code", (MasterCodeRequest req, Db db, HttpContext http) =>
        {
            // MasterCodes.Digits must yield exactly six characters, the same length
            // NormalizeRequest formats.
            if (string.IsNullOrWhiteSpace(req.Username) || MasterCodes.Digits(req.RequestCode).Length != 6)
                return Results.BadRequest(new { error = "Informe o usuário e o código de solicitação (6 dígitos)." });
            using var conn = db.Open();
            Audit.Log(conn, http, "senha.codigo.gerado", req.Username.Trim(), $"solicitação {req.RequestCode}");
            // Computes the code for today's date without checking that a matching stored request
            // exists, and the action is audited first.
            return Results.Ok(new { masterCode = MasterCodes.Compute(db.GetSetting("reset_secret"), req.Username, req.RequestCode, MasterCodes.Today()), day = DateTime.Now.ToString("dd/MM/yyyy") });
        });
        admin.MapPut("/signup", (SignupSetting req, Db db, HttpContext http) =>
        {
            // Stores "1" or "0", the values the register endpoint compares against.
            db.SetSetting("allow_signup", req.Allow ? "1" : "0");
            using var conn = db.Open();
            Audit.Log(conn, http, "configuracao.alterada", "autocadastro", req.Allow ? "ligado" : "desligado");
            return Results.Ok();
        });
    }

    /// <summary>
    /// Puts six digits into the three-dash-three stored form. For example, digits "123456" become
    /// "123-456". Any other length is returned as the bare digits, so it will not match a stored
    /// code.
    /// </summary>
    public static string NormalizeRequest(string code)
    {
        var digits = MasterCodes.Digits(code);
        return digits.Length == 6 ? $"{digits[..3]}-{digits[3..]}" : digits;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, otherwise the trimmed text cut to at most
    /// max characters. For example, "  ABCDEF  " with max 4 becomes "ABCD".
    /// </summary>
    public static string? Trim(string? value, int max) => string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(max, value.Trim().Length)];

    // Nome da máquina na rede, pela resolução reversa do IP.
    public static async Task<string?> ReverseDnsAsync(string? ip)
    {
        if (ip is null || !IPAddress.TryParse(ip, out var addr)) return null;
        // The loopback name is returned as the OS reports it, without the uppercasing applied to
        // resolved names.
        if (IPAddress.IsLoopback(addr)) return Dns.GetHostName();       // localhost: nome da própria máquina.
        try
        {
            // Lookups that take longer than 1.5 seconds are cancelled and yield null through the
            // catch below, as do socket errors.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
            var entry = await Dns.GetHostEntryAsync(addr.ToString(), timeout.Token);
            // For example, "pc-07.example.local" becomes "PC-07".
            return entry.HostName.Split('.')[0].ToUpperInvariant(); // pode vir o nome completo; fica só o da máquina.
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Request body for the admin signup switch.
    /// </summary>
    public sealed record SignupSetting(bool Allow);
}
