using System.Net.Mime;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.Sqlite;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;
using static Dapper.SqlMapper;

namespace RalviLor.Server.Endpoints;

/// <summary>
/// Backups, governança e informações do servidor (versão, instalador de atualização). Ações de
/// administração — exigem papel <c>admin</c>.
/// </summary>
public static class MaintenanceEndpoints
{
    /// <summary>Hash do instalador — recalculado só quando o arquivo muda.</summary>
    private static Tuple<string, string>? _setupHash;

    public static void MapMaintenanceEndpoints(this WebApplication app)
    {
        // Clients compare setupHash with their installer; hasSetup and setupHash can disagree if
        // the file changes between the two calls.
        app.MapGet("/api/client/version", (ServerOptions options) =>
            Results.Ok(new
            {
                version = ServerVersion,
                hasSetup = File.Exists(SetupPath(options)),
                setupHash = SetupHash(options)
            }));

        // The download name carries the server version, but the file on disk always has the fixed
        // name from SetupPath.
        app.MapGet("/api/client/setup", (ServerOptions options) =>
            File.Exists(SetupPath(options))
                ? Results.File(SetupPath(options), MediaTypeNames.Application.Octet, $"RalviLor-Setup-{ServerVersion}.exe")
                : Results.NotFound());

        // ---- Administração do servidor — papel "admin" -----------------------------------------
        var admin = app.MapGroup("/api/admin").RequireAuthorization(p => p.RequireRole("admin"));

        // Políticas — o servidor impõe.
        admin.MapGet("/policy", (Db db) => Results.Ok(new
        {
            windowsLogin = db.GetSetting("windows_login") == "1",
            retentionDays = int.TryParse(db.GetSetting("retention_days"), out var d) ? d : 0,
            backupEnabled = db.GetSetting("backup_enabled") == "1",
            backupHour = int.TryParse(db.GetSetting("backup_hour"), out var h) ? h : 2,
            backupKeep = int.TryParse(db.GetSetting("backup_keep"), out var k) ? k : 14,
        }));

        admin.MapPut("/policy", (PolicyRequest req, Db db, Maintenance maintenance, HttpContext http) =>
        {
            // All three checks run before any setting is written, so a rejected request leaves
            // every policy unchanged. RetentionDays 0 means keep messages forever.
            if (req.RetentionDays is < 0 or > 3650)
                return Results.BadRequest(new { error = "Prazo de guarda entre 0 (sempre) e 3650 dias." });
            if (req.BackupHour is < 0 or > 23)
                return Results.BadRequest(new { error = "Hora do backup entre 0 e 23." });
            if (req.BackupKeep is < 1 or > 365)
                return Results.BadRequest(new { error = "Mantenha de 1 a 365 backups." });

            // The old retention value is read before the settings are overwritten, so that
            // retention is only applied to existing messages when the value actually changed.
            var previousRetention = db.GetSetting("retention_days");
            db.SetSetting("windows_login", req.WindowsLogin ? "1" : "0");
            db.SetSetting("retention_days", req.RetentionDays.ToString());
            db.SetSetting("backup_enabled", req.BackupEnabled ? "1" : "0");
            db.SetSetting("backup_hour", req.BackupHour.ToString());
            db.SetSetting("backup_keep", req.BackupKeep.ToString());

            using (var conn = db.Open())
                Audit.Log(conn, http, "configuracao.alterada", "políticas",
                    $"login Windows {(req.WindowsLogin ? "ligado" : "desligado")}; guarda {(req.RetentionDays == 0 ? "para sempre" : $"{req.RetentionDays} dias")}; " +
                    $"backup {(req.BackupEnabled ? $"às {req.BackupHour}h, mantém {req.BackupKeep}" : "desligado")}");

            // Guarda alterada — aplica já a nova regra às mensagens antigas.
            var removed = previousRetention != req.RetentionDays.ToString()
                ? maintenance.ApplyRetention() : 0;
            // removed is 0 when retention did not change, and also when ApplyRetention removes
            // nothing.
            return Results.Ok(new { removed });
        });

        // Backups.
        admin.MapGet("/backups", (Maintenance maintenance) =>
            Results.Ok(new { directory = maintenance.BackupDirectory, items = maintenance.ListBackups() }));

        admin.MapPost("/backups", async (Maintenance maintenance, HttpContext http) =>
        {
            var backup = await maintenance.BackupAsync("manual", http);
            return Results.Ok(backup);
        });

        admin.MapGet("/backups/{name}", (string name, Maintenance maintenance, Db db, HttpContext http) =>
        {
            // Only a name returned by ListBackups is served, so the path is always built from a
            // listed backup name and never straight from the route value.
            var backup = maintenance.ListBackups().FirstOrDefault(b => b.Name == name);
            if (backup is null) return Results.NotFound();
            // The download is audited before the file result is returned, so it is logged even if
            // sending the file fails later.
            using (var conn = db.Open()) Audit.Log(conn, http, "backup.baixado", name);
            return Results.File(Path.Combine(maintenance.BackupDirectory, backup.Name),
                MediaTypeNames.Application.Octet, backup.Name);
        });

        // Auditoria — páginas de 100 registros com filtro de texto.
        admin.MapGet("/audit", (long? before, string? q, Db db) =>
        {
            // Without before, long.MaxValue returns the newest 100. To fetch the next page, pass
            // the smallest id received. With ids 250..151 returned, before=151 gives 150..51.
            using var conn = db.Open();
            var pattern = string.IsNullOrWhiteSpace(q)
                ? null : "%" + q.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // Each filter term is escaped before the LIKE clauses, so a search for "50%" or
            // "user_1" matches those characters literally. Backslash is doubled first; escaping it
            // last would double the escapes just added for % and _. ESCAPE '\' in every clause
            // must stay in step with this.
            return Results.Ok(conn.Query("""
                SELECT id, at, user_id AS userId, username, action, target, details, ip FROM audit_log
                WHERE id < @before
                  AND (@pattern IS NULL OR username LIKE @pattern ESCAPE '\' OR action LIKE @pattern ESCAPE '\'
                       OR target LIKE @pattern ESCAPE '\' OR details LIKE @pattern ESCAPE '\' OR ip LIKE @pattern ESCAPE '\')
                ORDER BY id DESC LIMIT 100
                """, new { before = before ?? long.MaxValue, pattern }));
        });
    }

    /// <summary>Versão do servidor (assinatura do assembly).</summary>
    public static string ServerVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>SHA-256 do instalador (cache por tamanho+data; recalcula só quando o arquivo muda).</summary>
    private static string? SetupHash(ServerOptions options)
    {
        var file = new FileInfo(SetupPath(options));
        if (!file.Exists) return null;
        var key = $"{file.Length}:{file.LastWriteTimeUtc.Ticks}";
        // The cache key is file length plus last-write ticks, so replacing the installer
        // recalculates the hash, while a file swapped with identical size and timestamp keeps the
        // old hash. The pair is one immutable object, read and written as one reference without a
        // lock, so a request never sees the key of one file with the hash of another; concurrent
        // misses just hash twice.
        if (_setupHash is var (cacheKey, cacheHash) && cacheKey == key) return cacheHash;
        using var stream = file.OpenRead();
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        _setupHash = Tuple.Create(key, hash);
        return hash;
    }

    /// <summary>
    /// The installer is looked for under DataDirectory/updates and must use exactly this file name.
    /// </summary>
    private static string SetupPath(ServerOptions options) =>
        Path.Combine(options.DataDirectory, "updates", "RalviLor-Setup.exe");
}
