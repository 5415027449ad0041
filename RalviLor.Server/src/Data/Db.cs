using System.Security.Cryptography;
using Dapper;
using Microsoft.Data.Sqlite;

namespace RalviLor.Server.Data;

/// <summary>
/// Holds only the path and connection string; no connection stays open between calls, and each call
/// gets its own from the pool.
/// </summary>
public sealed class Db
{
    private readonly string _connectionString;

    public Db(ServerOptions options)
    {
        DatabasePath = Path.Combine(options.DataDirectory, "ralvilor.db");
        // ForeignKeys turns on foreign key enforcement for every connection opened with this
        // string, which the ON DELETE CASCADE and SET NULL clauses below depend on, since SQLite
        // leaves it off per connection by default. DefaultTimeout is in seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            ForeignKeys = true,
            DefaultTimeout = 30,
            Pooling = true
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose, as the methods
    /// here do with using.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public void Migrate()
    {
        using var c = Open();
        // WAL mode is stored in the database file itself, so setting it here also applies to
        // connections opened later; readers can keep reading while a writer commits.
        c.Execute("PRAGMA journal_mode=WAL;");

        // Base schema. direct_key is UNIQUE, so inserting a second direct conversation for the
        // same pair fails. The outbox index on (processed_at, id) serves scans for rows not yet
        // processed, in id order.
        c.Execute("""
        CREATE TABLE IF NOT EXISTS settings (
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS users (
            id             INTEGER PRIMARY KEY,
            username       TEXT NOT NULL UNIQUE COLLATE NOCASE,
            display_name   TEXT NOT NULL,
            department     TEXT,
            status_text    TEXT,
            password_hash  TEXT NOT NULL,
            role           TEXT NOT NULL DEFAULT 'user',
            can_broadcast  INTEGER NOT NULL DEFAULT 0,
            active         INTEGER NOT NULL DEFAULT 1,
            security_stamp TEXT NOT NULL,
            created_at     TEXT NOT NULL,
            last_seen      TEXT
        );
        CREATE TABLE IF NOT EXISTS conversations (
            id              INTEGER PRIMARY KEY,
            type            TEXT NOT NULL,          -- direct | group | broadcast
            name            TEXT,
            direct_key      TEXT UNIQUE,            -- "menorId:maiorId" para conversas diretas
            created_by      INTEGER,
            created_at      TEXT NOT NULL,
            last_message_id INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS members (
            conversation_id INTEGER NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
            user_id         INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
            role            TEXT NOT NULL DEFAULT 'member', -- owner | member
            cleared_before  INTEGER NOT NULL DEFAULT 0,    -- mensagens até este id ficam ocultas para o membro
            last_read       INTEGER NOT NULL DEFAULT 0,
            joined_at       TEXT NOT NULL,
            PRIMARY KEY (conversation_id, user_id)
        );
        CREATE INDEX IF NOT EXISTS ix_members_user ON members(user_id);
        CREATE TABLE IF NOT EXISTS files (
            id            INTEGER PRIMARY KEY,
            stored_name   TEXT NOT NULL,
            original_name TEXT NOT NULL,
            content_type  TEXT NOT NULL,
            size          INTEGER NOT NULL,
            uploader_id   INTEGER NOT NULL,
            created_at    TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS messages (
            id              INTEGER PRIMARY KEY,
            conversation_id INTEGER NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
            sender_id       INTEGER NOT NULL,
            kind            TEXT NOT NULL DEFAULT 'text', -- text | file | system
            body            TEXT,
            file_id         INTEGER REFERENCES files(id) ON DELETE SET NULL,
            priority        INTEGER NOT NULL DEFAULT 0,    -- 1 = comunicado urgente
            deleted         INTEGER NOT NULL DEFAULT 0,
            created_at      TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_messages_conversation ON messages(conversation_id, id);
        -- Outbox transacional: gravada junto com a mensagem e despachada pelo DeliveryWorker.
        CREATE TABLE IF NOT EXISTS outbox (
            id           INTEGER PRIMARY KEY,
            message_id   INTEGER NOT NULL,
            created_at   TEXT NOT NULL,
            attempts     INTEGER NOT NULL DEFAULT 0,
            processed_at TEXT
        );
        CREATE INDEX IF NOT EXISTS ix_outbox_pending ON outbox(processed_at, id);
        -- Entrega por destinatário: fica pendente até o app dele confirmar o recebimento (inclusive depois de voltar a ficar online).
        CREATE TABLE IF NOT EXISTS deliveries (
            message_id   INTEGER NOT NULL REFERENCES messages(id) ON DELETE CASCADE,
            user_id      INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
            delivered_at TEXT,
            PRIMARY KEY (message_id, user_id)
        );
        CREATE INDEX IF NOT EXISTS ix_deliveries_pending ON deliveries(user_id, delivered_at);
        """);

        // Idempotência de envio: o cliente manda um client_id por mensagem; se repetir (após queda de conexão), o servidor
        // devolve a mensagem existente em vez de duplicar. Única por remetente.
        if (!c.Query<string>("SELECT name FROM pragma_table_info('messages')").Contains("client_id"))
            c.Execute("ALTER TABLE messages ADD COLUMN client_id TEXT");
        // Partial unique index: any number of rows may have a null client_id, but a second row
        // with the same sender_id and client_id fails with a constraint error.
        c.Execute("CREATE UNIQUE INDEX IF NOT EXISTS ux_messages_client ON messages(sender_id, client_id) WHERE client_id IS NOT NULL");

        // Dados do último login (IP, máquina, usuário do Windows e cliente).
        var colunasUsuarios = c.Query<string>("SELECT name FROM pragma_table_info('users')").ToHashSet();
        // Column names are concatenated into the SQL because ALTER TABLE cannot take identifiers
        // as parameters; they come only from this fixed list. The set was read once before the
        // loop, so each missing column is added once.
        foreach (var coluna in new[] { "last_ip", "last_machine", "last_windows_user", "last_client", "last_login_at" })
            if (!colunasUsuarios.Contains(coluna)) c.Execute("ALTER TABLE users ADD COLUMN " + coluna + " TEXT");

        // Recuperação de senha self-service: código de solicitação válido só no dia em que foi gerado.
        c.Execute("""
        CREATE TABLE IF NOT EXISTS password_resets (
            id           INTEGER PRIMARY KEY,
            user_id      INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
            request_code TEXT NOT NULL,
            day          TEXT NOT NULL,     -- yyyyMMdd (horário local do servidor): o código vale só neste dia
            attempts     INTEGER NOT NULL DEFAULT 0,
            used_at      TEXT,
            created_at   TEXT NOT NULL,
            ip           TEXT,
            machine      TEXT
        );
        """);

        // Thirty-two random bytes become a 64-character hex string. INSERT OR IGNORE keeps the
        // secret from the first run, so it stays the same across restarts.
        c.Execute("INSERT OR IGNORE INTO settings (key, value) VALUES ('reset_secret', @secret)",
            new { secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) });
        // Interruptor do cadastro sem conta (ligado por padrão).
        c.Execute("INSERT OR IGNORE INTO settings (key, value) VALUES ('allow_signup', '1')");
        // Resposta a outra mensagem.
        var colunasMensagens = c.Query<string>("SELECT name FROM pragma_table_info('messages')").ToHashSet();
        // The column list is read again here because client_id may have been added above; the
        // check keeps reruns from failing on a column that already exists.
        if (!colunasMensagens.Contains("reply_to_id")) c.Execute("ALTER TABLE messages ADD COLUMN reply_to_id INTEGER");
        // Marca de tempo da última edição da mensagem dentro da conversa (null = nunca editada).
        if (!colunasMensagens.Contains("edited_at")) c.Execute("ALTER TABLE messages ADD COLUMN edited_at TEXT");
        // Reações com emoji (uma de cada tipo por usuário) e menções.
        c.Execute("""
        CREATE TABLE IF NOT EXISTS reactions (
            message_id INTEGER NOT NULL REFERENCES messages(id) ON DELETE CASCADE,
            user_id    INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
            emoji      TEXT NOT NULL,
            created_at TEXT NOT NULL,
            PRIMARY KEY (message_id, user_id, emoji)
        );
        CREATE TABLE IF NOT EXISTS mentions (
            message_id INTEGER NOT NULL REFERENCES messages(id) ON DELETE CASCADE,
            user_id    INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
            PRIMARY KEY (message_id, user_id)
        );
        CREATE INDEX IF NOT EXISTS ix_mentions_user ON mentions(user_id, message_id);
        CREATE INDEX IF NOT EXISTS ix_messages_created ON messages(created_at);
        """);
        // Presença do usuário (disponível por padrão).
        var colunasUsuarios2 = c.Query<string>("SELECT name FROM pragma_table_info('users')").ToHashSet();
        // SQLite only accepts a NOT NULL column in ADD COLUMN when it has a non-null default, so
        // existing rows get 'available'.
        if (!colunasUsuarios2.Contains("presence")) c.Execute("ALTER TABLE users ADD COLUMN presence TEXT NOT NULL DEFAULT 'available'");
        // Vínculo com a conta do Windows, único quando preenchido.
        if (!colunasUsuarios2.Contains("windows_account"))
            c.Execute("ALTER TABLE users ADD COLUMN windows_account TEXT");
        // The NOCASE collation makes two accounts that differ only in letter case conflict; rows
        // with a null windows_account are left out of the index.
        c.Execute("CREATE UNIQUE INDEX IF NOT EXISTS ux_users_windows ON users(windows_account COLLATE NOCASE) WHERE windows_account IS NOT NULL");

        // Auditoria de ações administrativas.
        c.Execute("""
        CREATE TABLE IF NOT EXISTS audit_log (
            id       INTEGER PRIMARY KEY,
            at       TEXT NOT NULL,
            user_id  INTEGER,
            username TEXT,
            action   TEXT NOT NULL,
            target   TEXT,
            details  TEXT,
            ip       TEXT
        );
        CREATE INDEX IF NOT EXISTS ix_audit_at ON audit_log(at);
        """);

        // Configurações de funcionamento com valores padrão (login pelo Windows, retenção e backup).
        foreach (var (key, value) in new[] { ("windows_login", "1"), ("retention_days", "0"),
                        ("backup_enabled", "1"), ("backup_hour", "2"), ("backup_keep", "14") })
            c.Execute("INSERT OR IGNORE INTO settings (key, value) VALUES (@key, @value)",
                new { key, value });

        // Canal de comunicados (todos recebem).
        var broadcastId = c.ExecuteScalar<long?>("SELECT id FROM conversations WHERE type = 'broadcast'");
        // The channel is created only when no broadcast conversation exists. The membership insert
        // that follows runs on every Migrate: it adds each user present at that moment, and the
        // members primary key makes pairs that already exist be skipped.
        if (broadcastId is null)
            c.Execute("INSERT INTO conversations (type, name, created_at) VALUES ('broadcast', 'Comunicados', @now)",
                new { now = Clock.Now() });
        // Inclui todos os usuários no canal de comunicados.
        c.Execute("""
            INSERT OR IGNORE INTO members (conversation_id, user_id, joined_at)
            SELECT c.id, u.id, @now FROM conversations c CROSS JOIN users u WHERE c.type = 'broadcast'
            """, new { now = Clock.Now() });
    }

    /// <summary>
    /// Returns null when the key is absent; value is NOT NULL, so null always means the key is
    /// missing.
    /// </summary>
    public string? GetSetting(string key)
    {
        using var c = Open();
        return c.ExecuteScalar<string?>("SELECT value FROM settings WHERE key = @key", new { key });
    }

    /// <summary>
    /// Upsert: inserts the key, or, when it exists, replaces its value with the one just given
    /// (excluded.value).
    /// </summary>
    public void SetSetting(string key, string value)
    {
        using var c = Open();
        c.Execute("INSERT INTO settings (key, value) VALUES (@key, @value) " +
                  "ON CONFLICT(key) DO UPDATE SET value = excluded.value", new { key, value });
    }
}

/// <summary>
/// Time helpers that yield the text format stored in created_at, at and the other timestamp
/// columns.
/// </summary>
public static class Clock
{
    public static string Now() => Format(DateTime.UtcNow);
    /// <summary>
    /// Does no conversion and the Z is a literal, so the caller must pass a UTC value; a local time
    /// would be stored under the wrong offset. Milliseconds are kept as three digits, for example 5
    /// ms becomes .005.
    /// </summary>
    public static string Format(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
}

/// <summary>
/// Writes audit_log rows on a connection the caller opens, so the entry joins any transaction
/// already open on it.
/// </summary>
public static class Audit
{
    // `details` é texto livre, truncado em 500 caracteres.
    public static void Log(SqliteConnection c, long? userId, string? username, string action, string? target = null, string? details = null, string? ip = null)
    {
        // details longer than 500 characters keeps only its first 500; null passes through as
        // null, because comparing a null length with 500 is false.
        c.Execute("""
            INSERT INTO audit_log (at, user_id, username, action, target, details, ip)
            VALUES (@at, @userId, @username, @action, @target, @details, @ip)
            """, new
        {
            at = Clock.Now(),
            userId,
            username,
            action,
            target,
            details = details?.Length > 500 ? details[..500] : details,
            ip
        });
    }

    /// <summary>
    /// Derives user id, name and IP from the request, then forwards to the overload above.
    /// </summary>
    public static void Log(SqliteConnection c, HttpContext http, string action, string? target = null, string? details = null)
    {
        var user = http.User;
        // userId stays null when the NameIdentifier claim is missing or not a number, so anonymous
        // requests are still logged.
        long? userId = long.TryParse(user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;
        // The username is recorded only for an authenticated identity; the IP comes from
        // AuthEndpoints.ClientIp.
        Log(c, userId, user.Identity?.IsAuthenticated == true ? user.Identity.Name : null, action, target, details, Endpoints.AuthEndpoints.ClientIp(http));
    }
}
