/*
 * Exercises the account endpoints of one running server: first-time setup, cookie login and
 * logout, the lock after repeated failed logins, self sign-up under the admin switch, the
 * forgotten-password flow with request and master codes, profile and presence edits, password
 * change and the Windows login switch. The server is shared with the other test classes in the
 * "server" collection. Each test therefore creates its own users through the fixture's NewUser, so
 * usernames don't collide. Tests that flip a server-wide setting restore it in a finally block,
 * because every class in the collection sees the same settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalviLor.Server.Tests;

/// <summary>
/// Joining the "server" collection hands this class the single ServerFixture instance, and xUnit
/// keeps it from running in parallel with the other classes of that collection.
/// </summary>
[Collection("server")]
public sealed class AuthTests(ServerFixture server)
{
    [Fact]
    public async Task Setup_runs_only_once()
    {
        // The fixture constructor already ran setup, so the server must report that none is
        // needed. A second setup attempt from an anonymous client must then be refused with 409.
        var status = await server.Admin.Get("/api/setup/status");
        Assert.False(status.GetProperty("needsSetup").GetBoolean());
        var again = await server.CreateClient().PostAsJsonAsync("/api/setup", new { username = "outro", displayName = "Outro", password = "123456", companyName = "X" });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task Login_logout_and_the_lock_after_five_failures()
    {
        // NewUser returns a session that is already signed in, so /api/me answers at once with the
        // new username.
        var user = await server.NewUser("ana.login");
        Assert.Equal("ana.login", (await user.Get("/api/me")).GetProperty("user").GetProperty("username").GetString());
        var logout = await user.Http.PostAsync("/api/auth/logout", null);
        // Logout deletes the cookie by sending it back with an expiry in 1970.
        Assert.Contains("expires=Thu, 01 Jan 1970", logout.Headers.GetValues("Set-Cookie").First());

        // A fresh client carries no cookie, so every attempt below is anonymous.
        var anon = server.CreateClient();
        // The five wrong passwords each get a plain 401; the lock only shows on the attempt after
        // them.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/auth/login", new { username = "ana.login", password = "errada" })).StatusCode);
        // The sixth attempt has the right password and a differently cased username, yet gets 429.
        // So the lock ignores username case and holds even for the correct password.
        var locked = await anon.PostAsJsonAsync("/api/auth/login", new { username = "ANA.login", password = "senha123" });
        Assert.Equal((HttpStatusCode)429, locked.StatusCode);
        // The refused login set no cookie, so this client is still unauthenticated.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task Self_signup_follows_the_admin_switch()
    {
        var anon = server.CreateClient();
        // With the switch on, as the finally below leaves it, sign-up succeeds and signs the new
        // user in: the same client then reaches /api/me.
        var signup = await anon.PostAsJsonAsync("/api/auth/register", new { username = "bia.cadastro", displayName = "Bia", password = "123456", department = "RH" });
        Assert.Equal(HttpStatusCode.OK, signup.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync("/api/me")).StatusCode);
        // Usernames are compared ignoring case, so BIA.cadastro collides with the account just
        // made and gets 409.
        var repeated = await server.CreateClient().PostAsJsonAsync("/api/auth/register", new { username = "BIA.cadastro", displayName = "Bia", password = "123456", department = "" });
        Assert.Equal(HttpStatusCode.Conflict, repeated.StatusCode);

        // The switch is server-wide, so the finally turns it back on even when the assertion
        // fails.
        await server.Admin.Http.PutAsJsonAsync("/api/admin/signup", new { allow = false });
        try
        {
            var off = await server.CreateClient().PostAsJsonAsync("/api/auth/register", new { username = "bia.outra", displayName = "Bia", password = "123456", department = "" });
            Assert.Equal(HttpStatusCode.Forbidden, off.StatusCode);
        }
        finally
        {
            await server.Admin.Http.PutAsJsonAsync("/api/admin/signup", new { allow = true });
        }
    }

    [Fact]
    public async Task Forgotten_password_is_reset_with_the_admins_master_code()
    {
        await server.NewUser("caio.reset");
        var anon = server.CreateClient();
        // An anonymous client starts a reset for a named machine and gets back a request code,
        // which the admin needs in order to produce the matching master code.
        var request = await (await anon.PostAsJsonAsync("/api/auth/forgot", new { username = "caio.reset", machine = "PC-9" })).Content.ReadFromJsonAsync<JsonElement>();
        var code = request.GetProperty("requestCode").GetString()!;

        // The pending request appears in the admin list with its master code already filled in.
        // That code must equal the one the admin gets by asking for it directly.
        var listed = (await server.Admin.Get("/api/admin/password-requests")).EnumerateArray()
            .Single(r => r.GetProperty("username").GetString() == "caio.reset");
        var master = (await server.Admin.Post("/api/admin/master-code", new { username = "caio.reset", requestCode = code })).GetProperty("masterCode").GetString();
        Assert.Equal(listed.GetProperty("masterCode").GetString(), master);

        // A wrong master code is rejected with 400.
        var wrong = await anon.PostAsJsonAsync("/api/auth/reset", new { username = "caio.reset", requestCode = code, masterCode = "0000-0000", password = "nova123" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        // The request code is sent without its dashes and still accepted, so its formatting
        // doesn't matter to the reset.
        var reset = await anon.PostAsJsonAsync("/api/auth/reset", new { username = "caio.reset", requestCode = code.Replace("-", ""), masterCode = master, password = "nova123" });
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        // SignIn throws through EnsureSuccessStatusCode unless the new password works.
        await server.SignIn("caio.reset", "nova123");
        // The same request and master code fail when used a second time: one request allows one
        // reset.
        var reused = await anon.PostAsJsonAsync("/api/auth/reset", new { username = "caio.reset", requestCode = code, masterCode = master, password = "outra123" });
        Assert.Equal(HttpStatusCode.BadRequest, reused.StatusCode);
    }

    [Fact]
    public async Task Profile_presence_and_password_change()
    {
        var user = await server.NewUser("dan.perfil");
        // The display name is padded with spaces here and read back trimmed as "Daniel" below.
        Assert.Equal(HttpStatusCode.OK, (await user.Http.PutAsJsonAsync("/api/me", new { displayName = " Daniel ", statusText = "Em reunião" })).StatusCode);
        // The reply shows the presence others see. This user has no hub connection, so it reads
        // offline even though "busy" was stored, as the /api/me read below shows.
        var presence = await user.Http.PutAsJsonAsync("/api/me/presence", new { presence = "busy" });
        Assert.Equal("offline", (await presence.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("presence").GetString());
        // A presence value outside the known set is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.Http.PutAsJsonAsync("/api/me/presence", new { presence = "sumido" })).StatusCode);
        var me = (await user.Get("/api/me")).GetProperty("user");
        Assert.Equal(("Daniel", "Em reunião", "busy"), (me.GetProperty("displayName").GetString(), me.GetProperty("statusText").GetString(), me.GetProperty("presence").GetString()));

        // Changing the password requires the current one; a wrong one gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.Http.PostAsJsonAsync("/api/me/password", new { current = "errada", password = "nova123" })).StatusCode);
        var changed = await user.Http.PostAsJsonAsync("/api/me/password", new { current = "senha123", password = "nova123" });
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        // The old cookie carries the old security stamp: that session is over.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.Http.GetAsync("/api/me")).StatusCode);
        // Signing in with the new password proves the change took effect.
        await server.SignIn("dan.perfil", "nova123");
    }

    [Fact]
    public async Task Windows_login_answers_403_when_off_and_a_negotiate_challenge_when_on()
    {
        // With Windows login on, an anonymous call gets 401 with a single Negotiate challenge, the
        // first step of that handshake.
        var on = await server.CreateClient().PostAsync("/api/auth/windows", null);
        Assert.Equal(HttpStatusCode.Unauthorized, on.StatusCode);
        Assert.Equal("Negotiate", on.Headers.WwwAuthenticate.Single().Scheme);

        // The change and the restore send the same policy fields, and only windowsLogin differs
        // between them.
        await server.Admin.Http.PutAsJsonAsync("/api/admin/policy", new { windowsLogin = false, retentionDays = 0, backupEnabled = true, backupHour = 2, backupKeep = 14 });
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await server.CreateClient().PostAsync("/api/auth/windows", null)).StatusCode);
        }
        finally
        {
            await server.Admin.Http.PutAsJsonAsync("/api/admin/policy", new { windowsLogin = true, retentionDays = 0, backupEnabled = true, backupHour = 2, backupKeep = 14 });
        }
    }
}
