/*
 * Hosts the configured server's web page in a WebView2 control, inside a window that stays alive
 * in the system tray. The constructor wires the tray menu and timers, and the browser is created
 * only once the window handle exists. Navigation handlers keep the control on the server origin
 * and pass other links to the default browser; a failed load shows an offline page that is retried
 * every five seconds. The page and the host exchange JSON web messages: the page reports
 * notifications, calls and unread counts, and the host posts idle changes and balloon clicks back.
 * `_exiting` decides whether closing the window really ends the app or only hides it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace RalviLor.Desktop;

public sealed class MainForm : Form
{
    /// <summary>
    /// Supplies ServerUrl to navigation, ServerOrigin, the offline page and the update URLs; it is
    /// only changed in ChangeServer, which then restarts the app.
    /// </summary>
    private readonly ClientSettings _settings;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(245, 245, 245)
    };

    private readonly NotifyIcon _tray = new();
    private readonly ToolStripMenuItem _startup = new("Iniciar com o Windows") { CheckOnClick = true };
    /// <summary>
    /// Acts as a one-shot timer: a failed navigation starts it, and the first tick stops it and
    /// navigates again, so retries happen every five seconds while failures continue.
    /// </summary>
    private readonly System.Windows.Forms.Timer _retry = new() { Interval = 5000 };
    /// <summary>
    /// Polls input idleness every 15 seconds, so the page learns of absence at most about 15
    /// seconds after the five-minute threshold is crossed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _idleTimer = new() { Interval = 15000 };
    /// <summary>
    /// 6 × 60 × 60 × 1000 = 21,600,000 ms, which is six hours.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 6 * 60 * 60 * 1000 };
    /// <summary>
    /// Holds the last idle state sent to the page, so only changes are posted.
    /// </summary>
    private bool _idle;
    /// <summary>
    /// Once an update has been offered, even if declined, automatic checks stop; it is cleared
    /// again on failure or when verification rejects the download, and manual checks ignore it.
    /// </summary>
    private bool _updateOffered;
    private readonly bool _startMinimized;
    /// <summary>
    /// Stores the conversation of the most recent balloon for BalloonTipClicked; each notification
    /// overwrites it, and it is null when the message had no usable id.
    /// </summary>
    private long? _balloonConversation;
    /// <summary>
    /// Must be set before any Close or Restart that should really end the app; otherwise
    /// OnFormClosing turns a user close into a hide.
    /// </summary>
    private bool _exiting;
    private bool _trayHintShown;
    private int _unread;

    // Fim da janela "ociosa": GetLastInputInfo do Windows — mede o PC, não o navegador.
    private const int IdleSeconds = 5 * 60;
    /// <summary>
    /// Mirrors the Win32 structure, and cbSize must be filled in before each call.
    /// </summary>
    private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    public MainForm(ClientSettings settings, bool startMinimized)
    {
        _settings = settings;
        _startMinimized = startMinimized;
        Text = "RalviLor";
        Icon = Program.AppIcon;
        MinimumSize = new Size(480, 520);
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(_web);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir RalviLor", null, (_, _) => ShowWindow());
        menu.Items.Add(_startup);
        menu.Items.Add("Trocar servidor…", null, (_, _) => ChangeServer());
        menu.Items.Add(new ToolStripSeparator());
        // Sets `_exiting` first so that OnFormClosing lets this close through instead of hiding.
        menu.Items.Add("Sair", null, (_, _) => { _exiting = true; Close(); });
        _startup.Checked = ClientSettings.StartWithWindows;
        // Each toggle writes the static startup setting immediately.
        _startup.CheckedChanged += (_, _) => ClientSettings.StartWithWindows = _startup.Checked;

        _tray.Icon = Program.AppIcon;
        _tray.Text = "RalviLor";
        _tray.ContextMenuStrip = menu;
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.BalloonTipClicked += (_, _) =>
        {
            ShowWindow();
            // If the balloon carried a conversation id, the page is asked to open that
            // conversation after the window is shown.
            if (_balloonConversation is { } conversationId)
                PostToPage(new { type = "open", conversationId });
        };

        _retry.Tick += (_, _) =>
        {
            // Stops first so each failure produces exactly one retry; NavigationCompleted restarts
            // the timer if the retry fails too.
            _retry.Stop();
            Navigate();
        };

        _idleTimer.Tick += (_, _) => CheckIdle();
        _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync();
        // Index 3 places the item after "Trocar servidor…" and before the separator.
        menu.Items.Insert(3, new ToolStripMenuItem("Procurar atualização", null, async (_, _) => await CheckForUpdateAsync(manual: true)));

        // HandleCreated also fires for a tray-only start, because SetVisibleCore creates the
        // handle, so the browser is ready before the window is first shown.
        HandleCreated += async (_, _) => await InitializeWebViewAsync();
    }

    protected override void SetVisibleCore(bool value)
    {
        // Na inicialização com o Windows o app sobe só na bandeja; a janela é criada
        // sem aparecer, para o WebView2 já estar pronto quando o usuário abrir.
        if (_startMinimized && !IsHandleCreated)
        {
            CreateHandle();
            // This applies only to the first call, before a handle exists; later Show calls pass
            // their value through unchanged.
            value = false;
        }

        base.SetVisibleCore(value);
    }

    private async Task InitializeWebViewAsync()
    {
        // The origin is scheme, host and port; the auth switches take only the host and are given
        // under both spellings.
        var origin = ServerOrigin;
        var options = new CoreWebView2EnvironmentOptions
        {
            // O endereço é configurado pelo usuário (geralmente HTTP em IP interno);
            // trata a origem dele como segura, libera a reprodução automática de áudio
            // e a autenticação integrada do Windows para esse host.
            AdditionalBrowserArguments =
                $"--unsafely-treat-insecure-origin-as-secure={origin} " +
                $"--autoplay-policy=no-user-gesture-required " +
                $"--auth-server-allowlist={new Uri(origin).Host} " +
                $"--auth-server-whitelist={new Uri(origin).Host}"
        };
        // Adds a remote debugging port only when the variable holds an integer; otherwise nothing
        // is added.
        if (int.TryParse(Environment.GetEnvironmentVariable("RALVILOR_DEBUG_PORT"), out var debugPort))
            options.AdditionalBrowserArguments += $" --remote-debugging-port={debugPort}";

        // Stores the browser profile under LocalAppData, so cookies and the permissions saved by
        // OnPermissionRequested persist between runs.
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviLor", "WebView2");
        try
        {
            // If the runtime is missing, the handler below explains this, sets `_exiting` and
            // closes, so the app ends instead of hiding in the tray.
            var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder, options);
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                "O RalviLor precisa do Microsoft Edge WebView2 Runtime.\nInstale em https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                "RalviLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _exiting = true;
            Close();
            return;
        }

        var core = _web.CoreWebView2;

        // Disponibiliza à página a máquina, o usuário do Windows e a versão do cliente.
        var selvezaHost = JsonSerializer.Serialize(new
        {
            machine = Environment.MachineName,
            user = Environment.UserDomainName + "\\" + Environment.UserName,
            version = Application.ProductVersion.Split('+')[0]
        });
        // Runs before page scripts on every document, and Object.freeze stops the page from
        // altering the values; the version drops any "+…" suffix, so "1.4.2+abc" becomes "1.4.2".
        await core.AddScriptToExecuteOnDocumentCreatedAsync($"window.selvezaHost = Object.freeze({selvezaHost});");
        // Developer tools are available only while a debugger is attached.
        core.Settings.AreDevToolsEnabled = Debugger.IsAttached;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsGeneralAutofillEnabled = false;

        core.PermissionRequested += OnPermissionRequested;
        // Popups and new-window links never open inside the app; they go to OpenExternal.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            OpenExternal(e.Uri);
        };
        // Any navigation outside the server origin, except data: and about: URIs, is cancelled and
        // handed to OpenExternal.
        core.NavigationStarting += (_, e) =>
        {
            if (!IsServer(e.Uri)
                && !e.Uri.StartsWith("data:")
                && !e.Uri.StartsWith("about:"))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };
        core.NavigationCompleted += (_, e) =>
        {
            // Um link de fora cancelado acima também termina assim, sem sucesso: não é falta de conexão.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            // Replaces the failed page with the offline notice and schedules a retry.
            ShowOffline();
            _retry.Start();
        };
        core.WebMessageReceived += OnWebMessage;

        Navigate();
        _idleTimer.Start();
        _updateTimer.Start();
        // Primeira verificação logo após o início, sem segurar a abertura da janela.
        _ = Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => BeginInvoke(async () => await CheckForUpdateAsync()));
    }

    /// <summary>
    /// Reads the time of the last keyboard or mouse input in the whole Windows session and posts to
    /// the page only when the idle state flips across 300 seconds.
    /// </summary>
    private void CheckIdle()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return;
        // The unchecked uint subtraction survives tick-count wraparound: if the ticks read 1,000
        // and dwTime is 4,294,967,000, the difference is 1,296 ms, which is 1 second.
        var idleSeconds = unchecked((uint)Environment.TickCount - info.dwTime) / 1000;
        var nowIdle = idleSeconds >= IdleSeconds;
        if (nowIdle == _idle) return;
        _idle = nowIdle;
        // Informa a página quando o usuário fica ausente ou volta.
        PostToPage(new { type = "idle", value = nowIdle });
    }

    /// <summary>
    /// Fetches version info, compares it with the running version, asks the user, downloads the
    /// installer, checks its hash, runs it and closes the app; automatic calls also come from the
    /// six-hour timer and a start-up delay.
    /// </summary>
    private async Task CheckForUpdateAsync(bool manual = false)
    {
        if (_updateOffered && !manual) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Add("X-RalviLor", "1");
            // A missing "version" property throws KeyNotFoundException, which the filter below
            // catches.
            var info = JsonDocument.Parse(await http.GetStringAsync(_settings.ServerUrl + "/api/client/version")).RootElement;
            // An unparseable version becomes null and is treated as no update.
            var latest = Version.TryParse(info.GetProperty("version").GetString(), out var v) ? v : null;
            var available = info.TryGetProperty("hasSetup", out var av) && av.ValueKind == JsonValueKind.True;
            var current = Version.TryParse(Application.ProductVersion.Split('+')[0], out var cv) ? cv : new Version(0, 0);
            // An update is offered only if it is newer and hasSetup is literally true: 1.5.0
            // against an installed 1.4.2 is offered, while an equal version is not.
            if (latest is null || latest <= current || !available)
            {
                if (manual) MessageBox.Show(this, $"Você já está na versão mais recente ({current.ToString(3)}).", "RalviLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Set before the modal dialog so that a timer tick during the dialog cannot open a
            // second offer.
            _updateOffered = true;
            var answer = MessageBox.Show(
                this,
                $"Uma nova versão do RalviLor está disponível no servidor da empresa.\n\n" +
                $"Instalada: {current.ToString(3)}\nNova: {latest.ToString(3)}\n\n" +
                "Atualizar agora? O chat fecha por alguns segundos e abre de novo. O Windows pode pedir permissão de administrador.",
                "Atualização do RalviLor",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            // Declining keeps `_updateOffered` set, so automatic checks stay quiet for the rest of
            // the run.
            if (answer != DialogResult.Yes) return;

            var setup = Path.Combine(Path.GetTempPath(), $"RalviLor-Setup-{latest.ToString(3)}.exe");
            // The inner block disposes the file before verification and launch, so the installer
            // is fully written and closed by then.
            using (var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                using var stream = await dl.GetStreamAsync(_settings.ServerUrl + "/api/client/setup");
                using var file = File.Create(setup);
                await stream.CopyToAsync(file);
            }

            // Integridade antes de executar: o SHA-256 do instalador tem que bater com o
            // digest publicado pelo servidor.
            var expected = info.TryGetProperty("setupHash", out var shaEl) ? shaEl.GetString() : null;
            // A non-null result is a reason text; the download is deleted and the offer reset so a
            // later check can try again.
            var problem = UpdateVerifier.Check(setup, expected);
            if (problem is not null)
            {
                File.Delete(setup);
                _updateOffered = false;
                MessageBox.Show(this, "A atualização foi cancelada por segurança:\n" + problem, "RalviLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Shell execution lets Windows show an elevation prompt; the app then exits so the
            // installer can replace it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true });
            _exiting = true;
            Close();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or KeyNotFoundException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only the listed exception types are handled; a failure re-enables automatic checks,
            // and only a manual check reports it.
            _updateOffered = false;
            if (manual) MessageBox.Show(this, "Não foi possível verificar a atualização:\n" + ex.Message, "RalviLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Navigate()
    {
        // Does nothing until the browser has been created.
        _web.CoreWebView2?.Navigate(_settings.ServerUrl + "/");
    }

    private void ShowOffline()
    {
        // The `$$` raw string keeps the CSS braces literal, so only `{{…}}` is interpolated, and
        // the URL is HTML-encoded.
        _web.CoreWebView2.NavigateToString($$"""
            <html><body style="font-family:Segoe UI;display:grid;place-items:center;height:100vh;margin:0;background:#f5f5f5;color:#242424">
            <div style="text-align:center"><h2>Sem conexão com o servidor</h2>
            <p>Tentando novamente em alguns segundos…</p>
            <p style="color:#666">{{WebUtility.HtmlEncode(_settings.ServerUrl)}}</p>
            <p style="color:#666">Mensagens que você escreveu ficam na fila e são enviadas quando a conexão voltar.</p></div></body></html>
            """);
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Só o endereço configurado recebe permissões, e apenas as listadas abaixo;
        // todo o resto é negado.
        var trusted = IsServer(e.Uri);
        var mediaOrNotification = e.PermissionKind is CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Notifications or CoreWebView2PermissionKind.ClipboardRead or CoreWebView2PermissionKind.MultipleAutomaticDownloads or CoreWebView2PermissionKind.Autoplay;
        // A permission is allowed only when the request comes from the server origin and is one of
        // the six listed kinds.
        e.State = trusted && mediaOrNotification ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        // Only granted permissions are remembered in the profile, so denials are decided afresh
        // each time.
        e.SavesInProfile = trusted && mediaOrNotification;
    }

    /// <summary>Mesma origem (esquema, host e porta) do servidor configurado.</summary>
    private bool IsServer(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && string.Equals(parsed.GetLeftPart(UriPartial.Authority), ServerOrigin, StringComparison.OrdinalIgnoreCase);

    /// <summary>Esquema, host e porta do servidor configurado.</summary>
    private string ServerOrigin => new Uri(_settings.ServerUrl).GetLeftPart(UriPartial.Authority);

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement message;
        // Malformed JSON is ignored, and so is a missing or unknown type.
        try { message = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch (JsonException) { return; }
        switch (message.TryGetProperty("type", out var type) ? type.GetString() : null)
        {
            case "notify":
                // A notification is urgent only when "urgent" is the JSON literal true.
                Notify(Str(message, "title"), Str(message, "body"), Long(message, "conversationId"),
                    urgent: message.TryGetProperty("urgent", out var u) && u.ValueKind == JsonValueKind.True);
                break;
            case "call":
                // Calls are always urgent and also bring the window forward.
                Notify(Str(message, "title"), Str(message, "body"), Long(message, "conversationId"), urgent: true);
                ShowWindow();
                break;
            case "unread":
                // A missing or non-integer count becomes 0; 3 gives "RalviLor (3 não lidas)" and
                // "(3) RalviLor", 1 gives the singular, and 0 restores the plain names.
                _unread = message.TryGetProperty("count", out var n) && n.TryGetInt32(out var count) ? count : 0;
                _tray.Text = _unread > 0 ? $"RalviLor ({_unread} não lida{(_unread > 1 ? "s" : "")})" : "RalviLor";
                Text = _unread > 0 ? $"({_unread}) RalviLor" : "RalviLor";
                break;
            case "changeServer":
                ChangeServer();
                break;
        }
    }

    private void Notify(string title, string body, long? conversationId, bool urgent)
    {
        // Urgent messages still raise a balloon while focused; FlashTaskbar skips itself in that
        // case.
        if (ContainsFocus && !urgent) return;  // já estamos olhando
        _balloonConversation = conversationId;
        // An empty body is replaced by a space because NotifyIcon rejects empty balloon text.
        _tray.ShowBalloonTip(5000, Truncate(title, 60), Truncate(string.IsNullOrWhiteSpace(body) ? " " : body, 200),
            urgent ? ToolTipIcon.Warning : ToolTipIcon.Info);
        FlashTaskbar();
    }

    private void ChangeServer()
    {
        using var dialog = new ServerForm(_settings.ServerUrl);
        // Cancelling, or a dialog with no selection, leaves the settings untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedUrl is null) return;
        _settings.ServerUrl = dialog.SelectedUrl;
        _settings.Save();
        // Keeps the closing that Restart causes from being turned into a hide.
        _exiting = true;
        Application.Restart();  // precisa criar o WebView2 com a origem nova liberada
    }

    /// <summary>
    /// Restores the window from hidden or minimized; the tray, balloon clicks, incoming calls and
    /// the second-instance signal all use it.
    /// </summary>
    public void ShowWindow()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close without `_exiting` is turned into a hide; shutdown and other close
        // reasons proceed.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray.ShowBalloonTip(3000, "RalviLor continua aberto", "Você continuará recebendo mensagens. Para sair, use o ícone na bandeja.", ToolTipIcon.Info);
            }
            return;
        }
        // Removes the tray icon so it does not linger after exit.
        _tray.Visible = false;
        base.OnFormClosing(e);
    }

    private void PostToPage(object payload)
    {
        // Messages posted before the browser exists are dropped.
        if (_web.CoreWebView2 is not null)
            _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
    }

    private static void OpenExternal(string uri)
    {
        // Only http, https and mailto links are opened; other schemes are silently ignored.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == "http" || parsed.Scheme == "https" || parsed.Scheme == "mailto"))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(parsed.ToString()) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// A missing or non-string property yields an empty string.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A missing property, or one that is not an integer that fits in a long, yields null.
    /// </summary>
    private static long? Long(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : null;

    /// <summary>
    /// With max 60, a 75-character string becomes its first 59 characters plus "…", which is 60
    /// characters.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>
    /// Field order and sizes must match the Win32 FLASHWINFO structure.
    /// </summary>
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    private void FlashTaskbar()
    {
        // No flashing without a handle or while the window has focus.
        if (!IsHandleCreated || ContainsFocus) return;
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = Handle,
            dwFlags = 0x0000000E, // FLASHW_TRAY | FLASHW_TIMERNOFG
            uCount = 3
        };
        FlashWindowEx(ref info);
    }
}
