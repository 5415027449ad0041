/*
 * Registers the admin-only HTTP API under /api/admin. It lists, creates and edits users, resets
 * passwords, reports server statistics, renames the company and downloads a database backup. Each
 * handler opens its own connection from Db and disposes it when the handler ends. Write endpoints
 * follow the same order: validate the input, write to the database, record an Audit entry, then
 * push a Notifier event. The "userUpdated" event goes to all clients, and "forceLogout" goes to an
 * affected user.
 */
using System.Reflection;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;
using RalviLor.Server.Endpoints;

namespace RalviLor.Server.Endpoints;

public static class AdminEndpoints
{
    public static void MapAdminEndpoints(this WebApplication app)
    {
        // Every route mapped on g inherits this policy, so only principals with the "admin" role
        // reach the handlers below.
        var g = app.MapGroup("/api/admin").RequireAuthorization(p => p.RequireRole("admin"));

        g.MapGet("/users", (Db db, Presence presence) =>
        {
            using var conn = db.Open();
            // Active users come first, then all users by display name. ToDto adds the live online
            // state from Presence to each stored row.
            return conn.Query<UserRow>(UserRow.Select + " FROM users ORDER BY active DESC, display_name").Select(u => u.ToDto(presence));
        });

        g.MapPost("/users", async (CreateUserRequest req, Db db, Notifier notifier, HttpContext http) =>
        {
            // The ?? chain stops at the first validator that returns a message, so only one error
            // is reported, and a null result means every check passed.
            var invalid = Validate.Username(req.Username) ?? Validate.Name(req.DisplayName) ?? Validate.Password(req.Password);
            if (invalid != null) return Results.BadRequest(new { error = invalid });

            using var conn = db.Open();
            var exists = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE username = @u", new { u = req.Username.Trim() });
            if (exists > 0) return Results.Conflict(new { error = "Já existe um usuário com esse login." });

            using var tx = conn.BeginTransaction();
            // The role comparison is exact, so any value other than "admin" is stored as "user";
            // "Admin", for example, becomes "user".
            var id = AuthEndpoints.CreateUser(conn, tx, req.Username, req.DisplayName, req.Password, req.Department, req.Role == "admin" ? "admin" : "user", req.CanBroadcast);
            tx.Commit();
            // Auditing and notifying happen only after Commit, so they never describe a user whose
            // insert was rolled back.
            Audit.Log(conn, http, "usuario.criado", req.Username.Trim(), req.Role == "admin" ? "administrador" : "usuário");
            await notifier.ToAll("userUpdated", new { id });
            return Results.Ok(new { id });
        });

        g.MapPut("/users/{id:long}", async (long id, UpdateUserRequest req, ClaimsPrincipal principal, Db db, Notifier notifier, HttpContext http) =>
        {
            var invalid = Validate.Name(req.DisplayName);
            if (invalid != null) return Results.BadRequest(new { error = invalid });

            // Admins cannot deactivate or demote their own account through this route. For any
            // other id the request passes this check.
            if (id == principal.UserId() && (!req.Active || req.Role != "admin"))
                return Results.BadRequest(new { error = "Você não pode desativar nem remover o próprio acesso de administrador." });

            using var conn = db.Open();
            // The current row is loaded before the UPDATE so the change list below can compare old
            // and new values.
            var atual = conn.QuerySingleOrDefault<UserRow>(UserRow.Select + " FROM users WHERE id = @id", new { id });
            if (atual == null) return Results.NotFound();
            // A blank or whitespace-only Windows account becomes null, which unlinks the account
            // from the user.
            var windows = string.IsNullOrWhiteSpace(req.WindowsAccount) ? null : req.WindowsAccount.Trim();
            if (windows != null)
            {
                // COLLATE NOCASE makes the ownership check ignore letter case, and "id <> @id"
                // excludes the user being edited, so saving the same account again does not
                // conflict.
                var dono = conn.ExecuteScalar<string?>(
                    "SELECT username FROM users WHERE windows_account = @windows COLLATE NOCASE AND id <> @id",
                    new { windows, id });
                if (dono != null)
                    return Results.Conflict(new { error = $"A conta {windows} já está vinculada ao usuário {dono}." });
            }

            // The security_stamp is replaced only when the user is deactivated; reactivating keeps
            // the existing stamp. A new stamp is generated on every call but is used only in that
            // case.
            conn.Execute(@"UPDATE users SET display_name = @name, department = @department, role = @role, can_broadcast = @broadcast, active = @active,
       windows_account = @windows,
       security_stamp = CASE WHEN @active = 0 THEN @stamp ELSE security_stamp END
WHERE id = @id",
                new { id, name = req.DisplayName.Trim(), department = string.IsNullOrWhiteSpace(req.Department) ? null : req.Department.Trim(), role = req.Role == "admin" ? "admin" : "user", broadcast = req.CanBroadcast ? 1 : 0, active = req.Active ? 1 : 0, stamp = Passwords.NewStamp(), windows });

            // Collects one readable entry per changed field, and an audit entry is written only
            // when at least one field changed.
            var mudou = new List<string>();
            if (atual.DisplayName != req.DisplayName.Trim()) mudou.Add("nome: " + req.DisplayName.Trim());
            if (atual.Role != (req.Role == "admin" ? "admin" : "user")) mudou.Add("perfil: " + (req.Role == "admin" ? "administrador" : "usuário"));
            if ((atual.CanBroadcast == 1) != req.CanBroadcast) mudou.Add(req.CanBroadcast ? "pode enviar comunicados" : "não envia comunicados");
            if ((atual.Active == 1) != req.Active) mudou.Add(req.Active ? "reativado" : "desativado");
            // This comparison ignores case, matching the NOCASE check above, so a change only in
            // letter case is saved but not logged.
            if (!string.Equals(atual.WindowsAccount, windows, StringComparison.OrdinalIgnoreCase))
                mudou.Add("conta do Windows: " + (windows ?? "nenhuma"));
            // A null department and an empty one compare as equal, so clearing an already empty
            // department is not logged.
            if ((atual.Department ?? "") != (req.Department?.Trim() ?? "")) mudou.Add("setor: " + req.Department?.Trim());
            if (mudou.Count > 0) Audit.Log(conn, http, "usuario.alterado", atual.Username, string.Join("; ", mudou));
            // The forceLogout event is sent whenever the request marks the user inactive, even if
            // the user was already inactive. It goes out before the broadcast to everyone.
            if (!req.Active) await notifier.ToUsers(new[] { id }, "forceLogout", new { });
            await notifier.ToAll("userUpdated", new { id });
            return Results.Ok();
        });

        g.MapPost("/users/{id:long}/password", async (long id, ResetPasswordRequest req, Db db, Notifier notifier, HttpContext http) =>
        {
            var invalid = Validate.Password(req.Password);
            if (invalid != null) return Results.BadRequest(new { error = invalid });

            using var conn = db.Open();
            // The hash and a new stamp are written in one statement. Execute returns the number of
            // affected rows, so 0 means no user has this id.
            var count = conn.Execute("UPDATE users SET password_hash = @hash, security_stamp = @stamp WHERE id = @id",
                new { id, hash = Passwords.Hash(req.Password), stamp = Passwords.NewStamp() });
            if (count == 0) return Results.NotFound();
            var username = conn.ExecuteScalar<string>("SELECT username FROM users WHERE id = @id", new { id });
            Audit.Log(conn, http, "senha.redefinida", username, "pelo administrador");
            await notifier.ToUsers(new[] { id }, "forceLogout", new { });
            return Results.Ok();
        });

        g.MapGet("/server", (Db db, ServerOptions options, Presence presence) =>
        {
            using var conn = db.Open();
            // EnumerateFiles without options scans only the top level of the directory, not
            // subdirectories. A missing directory counts as 0 bytes.
            var filesSize = Directory.Exists(options.FilesDirectory)
                ? new DirectoryInfo(options.FilesDirectory).EnumerateFiles().Sum(f => f.Length)
                : 0;
            return Results.Ok(new
            {
                version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
                addresses = options.LanAddresses(),
                dataDirectory = options.DataDirectory,
                databaseBytes = new FileInfo(db.DatabasePath).Length,
                filesBytes = filesSize,
                maxUploadMb = options.MaxUploadMb,
                users = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE active = 1"),
                online = presence.OnlineCount,
                messages = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM messages"),
                groups = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM conversations WHERE type = 'group'"),
                companyName = db.GetSetting("company_name") ?? "RalviLor",
                allowSignup = db.GetSetting("allow_signup") == "1"
            });
        });

        g.MapPut("/settings", (SettingsRequest req, Db db, HttpContext http) =>
        {
            // This reuses the name validator but replaces its message with a fixed one.
            if (Validate.Name(req.CompanyName) != null) return Results.BadRequest(new { error = "Informe o nome da empresa." });
            db.SetSetting("company_name", req.CompanyName.Trim());
            using var conn = db.Open();
            Audit.Log(conn, http, "configuracao.alterada", "nome da empresa", req.CompanyName.Trim());
            return Results.Ok();
        });

        g.MapGet("/backup", (Db db, ServerOptions options, HttpContext http) =>
        {
            // The "N" format gives 32 hex digits without hyphens, so each request writes to a new
            // temporary file.
            var target = Path.Combine(Path.GetTempPath(), $"ralvilor-backup-{Guid.NewGuid():N}.db");
            using (var conn = db.Open())
            {
                // VACUUM INTO writes a compacted copy of the live SQLite database to the target
                // path. The connection is closed before the file is streamed.
                conn.Execute("VACUUM INTO @target", new { target });
                Audit.Log(conn, http, "backup.baixado", "cópia do banco atual");
            }
            // DeleteOnClose removes the temporary copy once the response has finished with the
            // stream and disposed it.
            var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.DeleteOnClose);
            // The download name uses the server's local time to the minute, in yyyyMMdd-HHmm form.
            return Results.File(stream, "application/octet-stream", $"ralvilor-{DateTime.Now:yyyyMMdd-HHmm}.db");
        });
    }
}
