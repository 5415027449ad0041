/*
 * Keeps the SQLite database backed up and trimmed. BackupAsync copies it with VACUUM INTO, audits
 * the copy and prunes older files down to backup_keep. ApplyRetention deletes messages older than
 * retention_days along with their file rows and stored files. The hosted loop calls RunDueAsync
 * once a minute; that method runs retention once per calendar day and the automatic backup once
 * per day at backup_hour.
 */
using Dapper;
using RalviLor.Server.Data;

namespace RalviLor.Server.Services;

/// <summary>
/// Backups (VACUUM INTO em DataDirectory/backups) e guarda das mensagens. Como serviço, faz o backup
/// diário na hora marcada e aplica a guarda uma vez por dia ("Políticas — o servidor impõe").
/// </summary>
public sealed class Maintenance(Db db, ServerOptions options, ILogger<Maintenance> logger) : BackgroundService
{
    /// <summary>
    /// CreatedAt is the file's last write time, not a time parsed from the name.
    /// </summary>
    public sealed record BackupInfo(string Name, long Size, string CreatedAt);

    private const string Automatic = "automatico";
    /// <summary>
    /// yyyyMMdd of the last retention pass. It is null at start, so the first pass after each start
    /// runs retention.
    /// </summary>
    private string? _retentionDay;

    public string BackupDirectory => Path.Combine(options.DataDirectory, "backups");

    /// <summary>Backups do mais novo para o mais antigo (o nome começa pela data e hora).</summary>
    public List<BackupInfo> ListBackups() => !Directory.Exists(BackupDirectory) ? [] :
        new DirectoryInfo(BackupDirectory).EnumerateFiles("ralvilor-*.db")
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .Select(f => new BackupInfo(f.Name, f.Length, Clock.Format(f.LastWriteTimeUtc)))
            .ToList();

    public async Task<BackupInfo> BackupAsync(string reason, HttpContext? http)
    {
        Directory.CreateDirectory(BackupDirectory);
        // Local time down to milliseconds, so two backups taken in the same second still get
        // distinct names.
        var name = $"ralvilor-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{reason}.db";
        using (var c = db.Open())
        {
            // SQLite refuses to write into an existing non-empty file, so the target name must be
            // new.
            await c.ExecuteAsync("VACUUM INTO @target", new { target = Path.Combine(BackupDirectory, name) });
            // The scheduler has no HTTP context, so the audit entry carries no user or request
            // data.
            if (http is null) Audit.Log(c, null, null, "backup.criado", name, reason);
            else Audit.Log(c, http, "backup.criado", name, reason);
        }
        // A backup_keep that is missing or not a number means 14. With 16 files and keep 14, the
        // two oldest are deleted.
        var keep = int.TryParse(db.GetSetting("backup_keep"), out var k) ? k : 14;
        var backups = ListBackups();
        foreach (var old in backups.Skip(keep))
            File.Delete(Path.Combine(BackupDirectory, old.Name));
        return backups.First(b => b.Name == name);
    }

    /// <summary>Apaga as mensagens mais antigas que retention_days (0 = guarda para sempre) e seus arquivos.</summary>
    public int ApplyRetention()
    {
        // Missing, non-numeric, zero or negative values delete nothing and return 0.
        if (!int.TryParse(db.GetSetting("retention_days"), out var days) || days <= 0) return 0;
        // The limit is in UTC and compared as text, so created_at must use the same Clock.Format
        // layout.
        var limit = Clock.Format(DateTime.UtcNow.AddDays(-days));
        using var c = db.Open();
        // Files are read before the delete, since afterwards the join would find no messages.
        var files = c.Query<(long Id, string StoredName)>(
            "SELECT f.id, f.stored_name FROM messages m JOIN files f ON f.id = m.file_id WHERE m.created_at < @limit",
            new { limit }).ToList();
        int removed;
        using (var tx = c.BeginTransaction())
        {
            removed = c.Execute("DELETE FROM messages WHERE created_at < @limit", new { limit }, tx);
            c.Execute("DELETE FROM files WHERE id IN @ids", new { ids = files.Select(f => f.Id).ToArray() }, tx);
            tx.Commit();
        }
        // Disk files are removed only after the commit. An IOException on one file is swallowed so
        // the rest still go.
        foreach (var file in files)
        {
            try { File.Delete(Path.Combine(options.FilesDirectory, file.StoredName)); }
            catch (IOException) { }
        }
        return removed;
    }

    /// <summary>Uma passada do agendador: a guarda uma vez por dia e o backup automático na hora marcada.</summary>
    public async Task RunDueAsync(DateTime now)
    {
        var today = now.ToString("yyyyMMdd");
        if (_retentionDay != today)
        {
            ApplyRetention();
            _retentionDay = today;
        }
        // A backup runs only during the matching hour and only if no automatic backup exists for
        // today. Manual backups carry a different suffix and don't count. The check uses files, so
        // a restart within the hour doesn't repeat it.
        if (db.GetSetting("backup_enabled") == "1" && int.TryParse(db.GetSetting("backup_hour"), out var hour) && now.Hour == hour
            && !ListBackups().Any(b => b.Name.StartsWith($"ralvilor-{today}-") && b.Name.EndsWith($"-{Automatic}.db")))
            await BackupAsync(Automatic, null);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunDueAsync(DateTime.Now);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Falha na manutenção (backup ou guarda).");
            }
            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}
