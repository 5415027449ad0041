/*
 * Checks server rules directly, without HTTP: input validation, the master-code computation used
 * for password resets, the login throttle, password hashing and connection-counted presence. It
 * also runs the maintenance job's retention and scheduled backup against a fresh database in its
 * own temporary folder. The class is not in the "server" collection, so it neither uses nor waits
 * on the shared fixture.
 */
using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using RalviLor.Server.Auth;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;
using RalviLor.Server.Endpoints;
using RalviLor.Server.Services;

namespace RalviLor.Server.Tests;

public sealed class RuleTests
{
    [Fact]
    public void Validation_trims_names_but_not_passwords()
    {
        // Validate gives null for valid input and a non-null value otherwise. The username is
        // trimmed first, so outer spaces pass, but " ab " trims to two characters and fails, and
        // so does an inner space.
        Assert.Null(Validate.Username("  ana.b_c-1 "));
        Assert.NotNull(Validate.Username(" ab "));
        Assert.NotNull(Validate.Username("ana silva"));
        // 81 characters is over the length limit for names.
        Assert.NotNull(Validate.Name(new string('x', 81)));
        // Passwords aren't trimmed: six spaces pass, while five characters are too short.
        Assert.Null(Validate.Password("      "));
        Assert.NotNull(Validate.Password("12345"));
    }

    [Fact]
    public void Master_code_depends_on_user_request_and_day_but_not_on_formatting()
    {
        var secret = Convert.ToHexString(new byte[32]);
        // User case and outer spaces and the request code's dash don't change the result: "ana"
        // with "123456" gives the same code. The code is four digits, a dash and four digits.
        var code = MasterCodes.Compute(secret, " Ana ", "123-456", "20261213");
        Assert.Matches(@"^\d{4}-\d{4}$", code);
        Assert.Equal(code, MasterCodes.Compute(secret, "ana", "123456", "20261213"));
        // Changing the day, given as yyyyMMdd text, or the user changes the code.
        Assert.NotEqual(code, MasterCodes.Compute(secret, "ana", "123456", "20261214"));
        Assert.NotEqual(code, MasterCodes.Compute(secret, "bia", "123456", "20261213"));
        // Matches ignores the separator, so a space in place of the dash still matches, but a code
        // missing its last digit doesn't.
        Assert.True(MasterCodes.Matches(code, code.Replace("-", " ")));
        Assert.False(MasterCodes.Matches(code, code[..^1]));
        Assert.Equal("123-456", AccountEndpoints.NormalizeRequest("123 456"));
    }

    [Fact]
    public void Login_throttle_locks_on_the_fifth_failure_and_success_clears_it()
    {
        // Four failures don't block, and Success resets the count, so four more still don't. The
        // fifth failure in a row blocks. Each key is counted on its own, so "bia|" stays free.
        var throttle = new LoginThrottle();
        for (var i = 0; i < 4; i++) throttle.Fail("ana|");
        Assert.False(throttle.IsBlocked("ana|"));
        throttle.Success("ana|");
        for (var i = 0; i < 4; i++) throttle.Fail("ana|");
        Assert.False(throttle.IsBlocked("ana|"));
        throttle.Fail("ana|");
        Assert.True(throttle.IsBlocked("ana|"));
        Assert.False(throttle.IsBlocked("bia|"));
    }

    [Fact]
    public void Passwords_are_salted_and_verified()
    {
        // Two hashes of the same password differ, so each carries its own salt.
        var hash = Passwords.Hash("segredo");
        Assert.NotEqual(hash, Passwords.Hash("segredo"));
        Assert.True(Passwords.Verify("segredo", hash));
        // Verify is case-sensitive and returns false, rather than throwing, for a stored value not
        // in hash format.
        Assert.False(Passwords.Verify("Segredo", hash));
        Assert.False(Passwords.Verify("segredo", "texto-sem-formato"));
    }

    [Fact]
    public void Presence_is_online_until_the_last_connection_closes()
    {
        // Presence counts connections per user. Connect is true only for the first one and
        // Disconnect only for the last one. StatusOf returns the stored status while connected and
        // "offline" after the last disconnect, when OnlineCount drops to zero.
        var presence = new Presence();
        Assert.True(presence.Connect(7, "a"));
        Assert.False(presence.Connect(7, "b"));
        Assert.Equal("busy", presence.StatusOf(7, "busy"));
        Assert.False(presence.Disconnect(7, "a"));
        Assert.True(presence.Disconnect(7, "b"));
        Assert.Equal("offline", presence.StatusOf(7, "busy"));
        Assert.Equal(0, presence.OnlineCount);
    }

    [Fact]
    public async Task Maintenance_applies_retention_with_files_and_makes_one_automatic_backup_at_the_hour()
    {
        // The data folder is new for each run, and FilesDirectory lies under it; it must exist
        // before the stored file is written.
        var options = new ServerOptions { DataDirectory = Path.Combine(Path.GetTempPath(), "ralvilor-rules-" + Guid.NewGuid().ToString("N")) };
        Directory.CreateDirectory(options.FilesDirectory);
        var db = new Db(options);
        db.Migrate();
        using (var c = db.Open())
        {
            // Seeds two messages in conversation 1 from sender 1: one dated 2020 with an attached
            // file row, and one stamped now.
            c.Execute("""
                INSERT INTO files (id, stored_name, original_name, content_type, size, uploader_id, created_at) VALUES (1, 'velho', 'a.txt', 'text/plain', 1, 1, '2020-01-01T00:00:00.000Z');
                INSERT INTO messages (conversation_id, sender_id, kind, body, file_id, created_at) VALUES (1, 1, 'file', 'antiga', 1, '2020-01-01T00:00:00.000Z');
                INSERT INTO messages (conversation_id, sender_id, body, created_at) VALUES (1, 1, 'nova', @now);
                """, new { now = Clock.Now() });
        }
        File.WriteAllText(Path.Combine(options.FilesDirectory, "velho"), "x");
        var maintenance = new Maintenance(db, options, NullLogger<Maintenance>.Instance);

        Assert.Equal(0, maintenance.ApplyRetention()); // 0 days: keep forever
        // With 30 days, only the 2020 message is old enough, so one row goes, along with its
        // stored file on disk, while "nova" stays.
        db.SetSetting("retention_days", "30");
        Assert.Equal(1, maintenance.ApplyRetention());
        Assert.False(File.Exists(Path.Combine(options.FilesDirectory, "velho")));
        using (var c = db.Open())
            Assert.Equal(["nova"], c.Query<string>("SELECT body FROM messages"));

        // At 01:00 no backup is due.
        await maintenance.RunDueAsync(DateTime.Today.AddHours(1));
        Assert.Empty(maintenance.ListBackups());
        var atTwo = DateTime.Today.AddHours(2.5); // the backup's name takes the real date
        db.SetSetting("backup_enabled", "0");
        // At 02:30 with backups disabled, nothing is made.
        await maintenance.RunDueAsync(atTwo);
        Assert.Empty(maintenance.ListBackups());
        db.SetSetting("backup_enabled", "1");
        // Two runs at the same hour produce a single automatic backup.
        await maintenance.RunDueAsync(atTwo);
        await maintenance.RunDueAsync(atTwo);
        Assert.EndsWith("-automatico.db", Assert.Single(maintenance.ListBackups()).Name);
        Directory.Delete(options.DataDirectory, true);
    }
}
