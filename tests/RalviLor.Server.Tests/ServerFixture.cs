/*
 * Starts one real server for every test class in the "server" collection and hands out signed-in
 * sessions. The constructor picks free TCP and UDP ports and points the app at them and at a new
 * data folder through ConfigureWebHost. It then runs first-time setup and signs the admin in.
 * Tests call NewUser, which creates an account as the admin and signs it in. Session wraps an
 * HttpClient that sends the session cookie, and Hub opens a SignalR connection with the same
 * cookie. Its pushes land in per-method channels that Live.Next reads with a timeout.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;

namespace RalviLor.Server.Tests;

/// <summary>
/// The real Program on Kestrel (Negotiate needs a real connection), in-process, on a free loopback port
/// and a temporary data folder, with its administrator set up.
/// </summary>
public sealed class ServerFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// A GUID in the folder name keeps separate fixture instances from sharing data.
    /// </summary>
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "ralvilor-tests-" + Guid.NewGuid().ToString("N"));
    public int Port { get; } = FreePort(SocketType.Stream, ProtocolType.Tcp);
    public int DiscoveryPort { get; } = FreePort(SocketType.Dgram, ProtocolType.Udp);
    public Session Admin { get; }

    public ServerFixture()
    {
        // Kestrel is chosen before the first CreateClient, which builds and starts the host.
        UseKestrel(Port);
        // A constructor can't await, so the calls block on .Result. If setup or admin login fails,
        // the fixture throws and every test in the collection fails.
        var setup = CreateClient().PostAsJsonAsync("/api/setup", new { username = "admin", displayName = "Admin", password = "admin123", companyName = "ACME" }).Result;
        setup.EnsureSuccessStatusCode();
        Admin = SignIn("admin", "admin123").Result;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Server:DataDirectory", DataDirectory);
        builder.UseSetting("Server:Port", Port.ToString());
        builder.UseSetting("Server:DiscoveryPort", DiscoveryPort.ToString());
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port. The port is read back and released when
    /// the socket is disposed.
    /// </summary>
    private static int FreePort(SocketType type, ProtocolType protocol)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public async Task<Session> SignIn(string username, string password)
    {
        // The session cookie is sent by hand, so a test can keep using one the server has replaced.
        var http = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
        var response = await http.PostAsJsonAsync("/api/auth/login", new { username, password });
        response.EnsureSuccessStatusCode();
        // Only the name=value part of the first Set-Cookie is kept; attributes such as path and
        // expiry are dropped. It is then sent on every later request.
        http.DefaultRequestHeaders.Add("Cookie", response.Headers.GetValues("Set-Cookie").First().Split(';')[0]);
        // The user id comes from /api/me, since the login reply isn't read.
        var me = await http.GetFromJsonAsync<JsonElement>("/api/me");
        return new Session(this, http, me.GetProperty("user").GetProperty("id").GetInt64());
    }

    /// <summary>An active user created by the administrator, already signed in.</summary>
    public async Task<Session> NewUser(string username, string role = "user")
    {
        // Every user gets display name = upper-cased username, password "senha123" and
        // canBroadcast off. Other tests assert on these values.
        var response = await Admin.Http.PostAsJsonAsync("/api/admin/users",
            new { username, displayName = username.ToUpperInvariant(), password = "senha123", department = "TI", role, canBroadcast = false });
        response.EnsureSuccessStatusCode();
        return await SignIn(username, "senha123");
    }

    protected override void Dispose(bool disposing)
    {
        // The folder is deleted after the base disposal stops the server. An IOException, such as
        // a file still held open, leaves the folder behind instead of failing disposal.
        base.Dispose(disposing);
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}

public sealed record Session(ServerFixture Server, HttpClient Http, long Id)
{
    public async Task<JsonElement> Get(string url) => await Http.GetFromJsonAsync<JsonElement>(url);

    public async Task<JsonElement> Post(string url, object body)
    {
        var response = await Http.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        // A reply with an empty body yields a default JsonElement instead of a parse error.
        return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A hub connection whose pushes of the named methods are queued for <see cref="Live.Next"/>.</summary>
    public async Task<Live> Hub(params string[] methods)
    {
        // The query string sends machine, Windows user (backslash escaped as %5C) and client
        // version, which the hub test reads back as the session.
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Http.BaseAddress!, "/hubs/chat?machine=PC-01&user=EMPRESA%5Cana&version=1.2.3"),
                o => o.Headers["Cookie"] = Http.DefaultRequestHeaders.GetValues("Cookie").First())
            .Build();
        var live = new Live(connection);
        foreach (var method in methods)
        {
            // Each method gets an unbounded channel whose handler is registered before StartAsync,
            // so pushes arriving right after connecting are kept.
            var queue = live.Queues[method] = System.Threading.Channels.Channel.CreateUnbounded<JsonElement>();
            connection.On<JsonElement>(method, e => queue.Writer.TryWrite(e));
        }
        await connection.StartAsync();
        return live;
    }
}

public sealed record Live(HubConnection Connection)
{
    public Dictionary<string, System.Threading.Channels.Channel<JsonElement>> Queues { get; } = new();

    /// <summary>The next push of <paramref name="method"/> that matches, skipping the others (10 s at most).</summary>
    public async Task<JsonElement> Next(string method, Func<JsonElement, bool> match)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            // Pushes that fail the match are discarded, so each call consumes the queue up to its
            // match. If nothing matches within 10 s, ReadAsync throws OperationCanceledException.
            var e = await Queues[method].Reader.ReadAsync(timeout.Token);
            if (match(e)) return e;
        }
    }
}

/// <summary>
/// Ties the collection name to one ServerFixture instance that all classes in the collection share.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
