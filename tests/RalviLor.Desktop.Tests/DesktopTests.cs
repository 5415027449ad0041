/*
 * Tests the desktop client without a real browser. They cover server address normalization, UDP
 * discovery against a loopback responder, installer hash checks, and settings saved under a
 * temporary XDG_DATA_HOME plus the Windows Run registry value. Forms are built with startMinimized
 * and made visible by hand. Private WebView2 events are raised through reflection to drive
 * MainForm's permission and navigation handlers.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Web.WebView2.Core;
using RalviLor.Desktop;

namespace RalviLor.Desktop.Tests;

public sealed class DesktopTests
{
    [Fact]
    public void Normalize_keeps_scheme_host_and_port_with_5080_by_default()
    {
        // Spaces and a trailing slash are dropped and http with port 5080 is added. A path is cut,
        // as in the next case, and an explicit port is kept.
        Assert.Equal("http://servidor:5080", ServerForm.Normalize(" servidor/ "));
        Assert.Equal("https://chat.empresa:8443", ServerForm.Normalize("https://chat.empresa:8443/app/"));
        Assert.Equal("http://192.168.0.10:80", ServerForm.Normalize("http://192.168.0.10:80"));
        // A scheme other than http or https, or a blank input, gives null.
        Assert.Null(ServerForm.Normalize("ftp://servidor"));
        Assert.Null(ServerForm.Normalize("   "));
    }

    [Fact]
    public async Task Discovery_lists_each_server_that_answers_once()
    {
        // This socket stands in for a server, listening on loopback at the discovery port.
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, Discovery.Port));
        var answering = Task.Run(async () =>
        {
            var probe = await responder.ReceiveAsync();
            Assert.Equal("RALVILOR_DISCOVER", Encoding.UTF8.GetString(probe.Buffer));
            // A foreign prefix plus a duplicate answer: Single below proves the first is ignored
            // and the second merged.
            foreach (var answer in new[] { "OUTRO|1|x", "RALVILOR|5080|ACME Ltda", "RALVILOR|5080|ACME Ltda" })
                await responder.SendAsync(Encoding.UTF8.GetBytes(answer), answer.Length, probe.RemoteEndPoint);
        });
        // Aims the search at loopback, where the responder listens.
        Environment.SetEnvironmentVariable("RALVILOR_DISCOVERY_ADDRESS", "127.0.0.1");
        var found = await Discovery.SearchAsync(TimeSpan.FromSeconds(1));
        await answering;

        var server = Assert.Single(found);
        // The host comes from the answering address and the port from the answer text.
        Assert.Equal("http://127.0.0.1:5080", server.Url);
        Assert.Equal("ACME Ltda (127.0.0.1:5080)", server.ToString());
    }

    [Fact]
    public void Update_verifier_accepts_only_the_published_sha256()
    {
        var setup = Path.GetTempFileName();
        File.WriteAllText(setup, "instalador");
        using var sha = SHA256.Create();
        // Uppercase hex without dashes, while lowercase is passed below, so the comparison ignores
        // case. Check gives null on a match and a message otherwise.
        var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("instalador"))).Replace("-", "");

        Assert.Null(UpdateVerifier.Check(setup, hash.ToLowerInvariant()));
        Assert.Contains("SHA-256 diferente", UpdateVerifier.Check(setup, new string('0', 64)));
        Assert.Contains("não informou", UpdateVerifier.Check(setup, ""));
        File.Delete(setup);
    }

    [Fact]
    public void Client_settings_are_saved_and_start_with_windows_writes_the_run_value()
    {
        var data = Path.Combine(Path.GetTempPath(), "ralvilor-desktop-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Assert.Null(ClientSettings.Load().ServerUrl);
        new ClientSettings { ServerUrl = "http://servidor:5080" }.Save();
        Assert.Equal("http://servidor:5080", ClientSettings.Load().ServerUrl);
        // Broken JSON makes Load fall back to defaults instead of throwing.
        File.WriteAllText(Path.Combine(data, "RalviLor", "settings.json"), "{ quebrado");
        Assert.Null(ClientSettings.Load().ServerUrl);

        // The user's real startup setting is put back in finally, so the test leaves the registry
        // as it found it.
        var before = ClientSettings.StartWithWindows;
        try
        {
            ClientSettings.StartWithWindows = true;
            Assert.True(ClientSettings.StartWithWindows);
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("\" --minimized", (string)run!.GetValue("RalviLor")!);
            ClientSettings.StartWithWindows = false;
            Assert.False(ClientSettings.StartWithWindows);
        }
        finally
        {
            ClientSettings.StartWithWindows = before;
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public void Minimized_start_stays_hidden_with_the_page_already_set_up()
    {
        // Nothing listens on port 1, so no page loads. The test checks only that the hidden form
        // already has its core set up.
        using var form = new MainForm(new ClientSettings { ServerUrl = "http://127.0.0.1:1" }, startMinimized: true);
        form.Visible = true;  // o que o Application.Run faz com a janela principal

        Assert.False(form.Visible);
        Assert.NotNull(form.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2);
    }

    /// <summary>Raises an event of the WebView2 as the page or the control itself does.</summary>
    private static void Raise(CoreWebView2 core, string name, EventArgs e)
        => ((Delegate)typeof(CoreWebView2).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(core)!).DynamicInvoke(core, e);

    [Fact]
    public void Only_the_server_origin_gets_camera_and_microphone()
    {
        using var form = new MainForm(new ClientSettings { ServerUrl = "http://127.0.0.1:5080" }, startMinimized: true);
        form.Visible = true;
        var core = form.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2;

        // 50800 begins with the allowed 5080, so a prefix check would let it through; only an
        // exact origin match gets Allow and SavesInProfile.
        foreach (var (uri, allowed) in new[] { ("http://127.0.0.1:5080/", true), ("http://127.0.0.1:50800/", false) })
        {
            var request = new CoreWebView2PermissionRequestedEventArgs { Uri = uri, PermissionKind = CoreWebView2PermissionKind.Camera };
            // Events can't be raised from outside the class, so Raise reads the event's backing
            // field and invokes the delegate.
            Raise(core, "PermissionRequested", request);
            Assert.Equal((allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny, allowed), (request.State, request.SavesInProfile));
        }
    }

    [Fact]
    public void An_outside_link_cancelled_by_the_app_leaves_the_chat_on_screen()
    {
        // Binding port 0 asks the system for a free port, which is then released for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // Serves a single request with a minimal chat page.
        _ = server.GetContextAsync().ContinueWith(t =>
        {
            using var response = t.Result.Response;
            var page = Encoding.UTF8.GetBytes("<h1>Conversas</h1>");
            response.OutputStream.Write(page, 0, page.Length);
        });
        using var form = new MainForm(new ClientSettings { ServerUrl = $"http://127.0.0.1:{port}" }, startMinimized: true);
        form.Visible = true;
        var web = form.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single();

        // O que o WebView2 informa depois que o NavigationStarting do app cancela um link de fora.
        Raise(web.CoreWebView2, "NavigationCompleted", new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
        // Controls[0] is the stub's Label. A cancelled navigation must not replace the page with
        // the offline text.
        Assert.DoesNotContain("Sem conexão", web.Controls[0].Text);
    }
}
