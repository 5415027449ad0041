using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RalviLor.Desktop;

namespace RalviLor.Desktop.Tests;

public sealed class DesktopTests
{
    [Fact]
    public void Normalize_keeps_scheme_host_and_port_with_5080_by_default()
    {
        Assert.Equal("http://servidor:5080", ServerForm.Normalize(" servidor/ "));
        Assert.Equal("https://chat.empresa:8443", ServerForm.Normalize("https://chat.empresa:8443/app/"));
        Assert.Equal("http://192.168.0.10:80", ServerForm.Normalize("http://192.168.0.10:80"));
        Assert.Null(ServerForm.Normalize("ftp://servidor"));
        Assert.Null(ServerForm.Normalize("   "));
    }

    [Fact]
    public async Task Discovery_lists_each_server_that_answers_once()
    {
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, Discovery.Port));
        var answering = Task.Run(async () =>
        {
            var probe = await responder.ReceiveAsync();
            Assert.Equal("RALVILOR_DISCOVER", Encoding.UTF8.GetString(probe.Buffer));
            foreach (var answer in new[] { "OUTRO|1|x", "RALVILOR|5080|ACME Ltda", "RALVILOR|5080|ACME Ltda" })
                await responder.SendAsync(Encoding.UTF8.GetBytes(answer), answer.Length, probe.RemoteEndPoint);
        });
        Environment.SetEnvironmentVariable("RALVILOR_DISCOVERY_ADDRESS", "127.0.0.1");
        var found = await Discovery.SearchAsync(TimeSpan.FromSeconds(1));
        await answering;

        var server = Assert.Single(found);
        Assert.Equal("http://127.0.0.1:5080", server.Url);
        Assert.Equal("ACME Ltda (127.0.0.1:5080)", server.ToString());
    }

    [Fact]
    public void Update_verifier_accepts_only_the_published_sha256()
    {
        var setup = Path.GetTempFileName();
        File.WriteAllText(setup, "instalador");
        using var sha = SHA256.Create();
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
        File.WriteAllText(Path.Combine(data, "RalviLor", "settings.json"), "{ quebrado");
        Assert.Null(ClientSettings.Load().ServerUrl);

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
        using var form = new MainForm(new ClientSettings { ServerUrl = "http://127.0.0.1:1" }, startMinimized: true);
        form.Visible = true;  // o que o Application.Run faz com a janela principal

        Assert.False(form.Visible);
        Assert.NotNull(form.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2);
    }
}
