/*
 * Tests the admin API against one running server shared by the "server" collection. Because state
 * is shared, each test that changes the company name or the policy restores it in finally, and
 * later tests rely on the company being ACME. The tests cover user management and sessions, server
 * info, database and backup downloads, policy validation, backup pruning, audit search and paging,
 * client update files, and the UDP discovery reply.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalviLor.Server.Tests;

[Collection("server")]
public sealed class AdminTests(ServerFixture server)
{
    /// <summary>
    /// The defaults are the server state the tests restore: Windows login on, keep messages
    /// forever, backups at hour 2, keep 14.
    /// </summary>
    private static object Policy(bool windowsLogin = true, int retentionDays = 0, int backupKeep = 14) =>
        new { windowsLogin, retentionDays, backupEnabled = true, backupHour = 2, backupKeep };

    [Fact]
    public async Task Admin_creates_edits_resets_and_deactivates_users()
    {
        var eva = await server.NewUser("eva.admin");
        // A plain user gets 403 on admin routes.
        Assert.Equal(HttpStatusCode.Forbidden, (await eva.Http.GetAsync("/api/admin/users")).StatusCode);
        Assert.Contains((await server.Admin.Get("/api/admin/users")).EnumerateArray(), u => u.GetProperty("username").GetString() == "eva.admin");
        // The username differs only in case from eva.admin, so the duplicate check ignores case
        // and answers 409.
        var duplicate = await server.Admin.Http.PostAsJsonAsync("/api/admin/users", new { username = "EVA.admin", displayName = "Eva", password = "senha123", department = "", role = "user", canBroadcast = false });
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);

        var edit = await server.Admin.Http.PutAsJsonAsync($"/api/admin/users/{eva.Id}", new { displayName = "Eva Lima", department = "RH", role = "user", canBroadcast = true, active = true, windowsAccount = "EMPRESA\\eva" });
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        var me = (await eva.Get("/api/me")).GetProperty("user");
        Assert.Equal(("Eva Lima", true, "EMPRESA\\eva"), (me.GetProperty("displayName").GetString(), me.GetProperty("canBroadcast").GetBoolean(), me.GetProperty("windowsAccount").GetString()));
        // An admin can't demote themselves; the server answers 400.
        var selfDemotion = await server.Admin.Http.PutAsJsonAsync($"/api/admin/users/{server.Admin.Id}", new { displayName = "Admin", department = "", role = "user", canBroadcast = true, active = true });
        Assert.Equal(HttpStatusCode.BadRequest, selfDemotion.StatusCode);

        await server.Admin.Post($"/api/admin/users/{eva.Id}/password", new { password = "trocada1" });
        // Resetting the password ends Eva's open session, so her old client gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await eva.Http.GetAsync("/api/me")).StatusCode);
        var again = await server.SignIn("eva.admin", "trocada1");

        // Deactivating ends the new session too and hides the user from the user list.
        await server.Admin.Http.PutAsJsonAsync($"/api/admin/users/{eva.Id}", new { displayName = "Eva Lima", department = "RH", role = "user", canBroadcast = false, active = false });
        Assert.Equal(HttpStatusCode.Unauthorized, (await again.Http.GetAsync("/api/me")).StatusCode);
        Assert.DoesNotContain((await server.Admin.Get("/api/users")).EnumerateArray(), u => u.GetProperty("id").GetInt64() == eva.Id);
    }

    [Fact]
    public async Task Server_info_and_company_name()
    {
        // A blank company name is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.Http.PutAsJsonAsync("/api/admin/settings", new { companyName = " " })).StatusCode);
        await server.Admin.Http.PutAsJsonAsync("/api/admin/settings", new { companyName = "Nova Empresa" });
        try
        {
            var info = await server.Admin.Get("/api/admin/server");
            Assert.Equal("Nova Empresa", info.GetProperty("companyName").GetString());
            Assert.Equal(server.DataDirectory, info.GetProperty("dataDirectory").GetString());
            // 25 matches the MaxUploadMb default in ServerOptions.
            Assert.Equal(25, info.GetProperty("maxUploadMb").GetInt32());
            Assert.True(info.GetProperty("databaseBytes").GetInt64() > 0);
            // Anonymous clients also see the company name through setup status.
            Assert.Equal("Nova Empresa", (await server.CreateClient().GetFromJsonAsync<JsonElement>("/api/setup/status")).GetProperty("companyName").GetString());
        }
        finally
        {
            // Discovery expects ACME, so the name is put back.
            await server.Admin.Http.PutAsJsonAsync("/api/admin/settings", new { companyName = "ACME" });
        }
    }

    [Fact]
    public async Task Backup_download_is_a_copy_of_the_database()
    {
        var bytes = await server.Admin.Http.GetByteArrayAsync("/api/admin/backup");
        // Every SQLite file starts with this 15-character header text.
        Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(bytes, 0, 15));
    }

    [Fact]
    public async Task Policies_are_checked_and_stored()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.Http.PutAsJsonAsync("/api/admin/policy", Policy(retentionDays: -1))).StatusCode);
        // Hour 24 is out of range, so valid hours run from 0 to 23.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.Http.PutAsJsonAsync("/api/admin/policy", new { windowsLogin = true, retentionDays = 0, backupEnabled = true, backupHour = 24, backupKeep = 14 })).StatusCode);
        var saved = await server.Admin.Http.PutAsJsonAsync("/api/admin/policy", Policy(retentionDays: 3650));
        try
        {
            // With ten years of retention no fixture message is old enough, so removed is 0.
            Assert.Equal(0, (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("removed").GetInt32());
            Assert.Equal(3650, (await server.Admin.Get("/api/admin/policy")).GetProperty("retentionDays").GetInt32());
        }
        finally
        {
            await server.Admin.Http.PutAsJsonAsync("/api/admin/policy", Policy());
        }
    }

    [Fact]
    public async Task Backups_are_made_listed_newest_first_downloaded_and_pruned()
    {
        var first = (await server.Admin.Post("/api/admin/backups", new { })).GetProperty("name").GetString()!;
        var second = (await server.Admin.Post("/api/admin/backups", new { })).GetProperty("name").GetString()!;
        var listed = await server.Admin.Get("/api/admin/backups");
        // Only the first two are compared, since other tests may already have left older backups.
        Assert.Equal([second, first], listed.GetProperty("items").EnumerateArray().Take(2).Select(b => b.GetProperty("name").GetString()));
        var file = await server.Admin.Http.GetByteArrayAsync("/api/admin/backups/" + second);
        Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(file, 0, 15));
        // An encoded ../ can't reach the database outside the backups folder; the server answers
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Admin.Http.GetAsync("/api/admin/backups/..%2Fralvilor.db")).StatusCode);

        await server.Admin.Http.PutAsJsonAsync("/api/admin/policy", Policy(backupKeep: 1));
        try
        {
            // With keep set to 1, creating one more backup prunes every older one.
            var kept = (await server.Admin.Post("/api/admin/backups", new { })).GetProperty("name").GetString();
            Assert.Equal([kept], (await server.Admin.Get("/api/admin/backups")).GetProperty("items").EnumerateArray().Select(b => b.GetProperty("name").GetString()));
        }
        finally
        {
            await server.Admin.Http.PutAsJsonAsync("/api/admin/policy", Policy());
        }
    }

    [Fact]
    public async Task Audit_pages_and_filters()
    {
        await server.Admin.Http.PutAsJsonAsync("/api/admin/settings", new { companyName = "ACME" });
        // The settings change above logs "nome da empresa", which a single-character wildcard "_"
        // would match.
        var filtered = (await server.Admin.Get("/api/admin/audit?q=nome_da")).EnumerateArray().ToList();
        Assert.Empty(filtered); // "_" is matched literally
        var entries = (await server.Admin.Get("/api/admin/audit?q=nome da empresa")).EnumerateArray().ToList();
        Assert.NotEmpty(entries);
        Assert.All(entries, e => Assert.Equal("configuracao.alterada", e.GetProperty("action").GetString()));
        var newest = (await server.Admin.Get("/api/admin/audit")).EnumerateArray().First().GetProperty("id").GetInt64();
        // Paging works by id: before returns only entries with smaller ids.
        var older = (await server.Admin.Get($"/api/admin/audit?before={newest}")).EnumerateArray();
        Assert.All(older, e => Assert.True(e.GetProperty("id").GetInt64() < newest));
    }

    [Fact]
    public async Task Client_version_and_setup_download()
    {
        var anon = server.CreateClient();
        // Until the installer exists in data/updates, the download answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync("/api/client/setup")).StatusCode);
        var setup = Path.Combine(server.DataDirectory, "updates", "RalviLor-Setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(setup)!);
        await File.WriteAllBytesAsync(setup, Encoding.ASCII.GetBytes("instalador"));

        var version = await anon.GetFromJsonAsync<JsonElement>("/api/client/version");
        Assert.Equal("1.0.0", version.GetProperty("version").GetString());
        Assert.True(version.GetProperty("hasSetup").GetBoolean());
        // Convert.ToHexString gives uppercase hex, so the server reports the hash in uppercase.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("instalador"))), version.GetProperty("setupHash").GetString());
        Assert.Equal("instalador", await anon.GetStringAsync("/api/client/setup"));
    }

    [Fact]
    public async Task Discovery_answers_the_probe_with_port_and_company()
    {
        using var udp = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        await udp.SendAsync(Encoding.UTF8.GetBytes("RALVILOR_DISCOVER"), new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, server.DiscoveryPort));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var answer = await udp.ReceiveAsync(timeout.Token);
        // The reply has the same RALVILOR|port|company shape the desktop discovery test feeds its
        // client.
        Assert.Equal($"RALVILOR|{server.Port}|ACME", Encoding.UTF8.GetString(answer.Buffer));
    }
}
