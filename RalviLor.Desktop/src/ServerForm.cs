/*
 * Lets the user choose a server address, typed in or picked from a network search, and accepts it
 * only after the server answers an HTTP request. Search results from Discovery.SearchAsync fill
 * the list, and selecting one copies its Url into the text box. The Connect button and a
 * double-click on the list both run ConnectAsync on whatever the text box holds. ConnectAsync
 * passes that text through Normalize and calls /api/setup/status. On a 2xx reply it sets
 * SelectedUrl, sets DialogResult.OK and closes the form. If the box starts empty, a search runs as
 * soon as the form is shown.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalviLor.Desktop;

/// <summary>
/// Diálogo para descobrir/trocar o endereço do servidor. Identifica um RalviLor servidor
/// consultando <c>GET /api/setup/status</c>, que traz o nome da empresa. A descoberta automática em si é do <see cref="Discovery"/>.
/// </summary>
public sealed class ServerForm : Form
{
    /// <summary>
    /// Only a 2xx reply in ConnectAsync sets this, so it stays null when the dialog is cancelled or
    /// closed.
    /// </summary>
    public string? SelectedUrl { get; private set; }

    /// <summary>
    /// This client is shared by every instance of the form. When its 4-second timeout runs out, the
    /// request fails with the TaskCanceledException that ConnectAsync turns into the "time out"
    /// message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
    private readonly TextBox _url = new() { Dock = DockStyle.Top, PlaceholderText = "http://servidor:5080" };
    private readonly ListBox _found = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly Button _search = new() { Text = "Procurar na rede", AutoSize = true };
    private readonly Button _connect = new() { Text = "Conectar", AutoSize = true };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.DimGray };

    public ServerForm(string? current)
    {
        Text = "RalviLor · Servidor";
        Icon = Program.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 340);
        MinimumSize = new Size(380, 300);
        Font = new Font("Segoe UI", 10F);
        Padding = new Padding(14);
        MaximizeBox = false;

        var intro = new Label { Dock = DockStyle.Top, Height = 46, Text = "Informe o endereço do servidor RalviLor da sua empresa ou procure automaticamente na rede local." };
        var urlLabel = new Label { Text = "Endereço do servidor", Dock = DockStyle.Top, Height = 22 };
        var foundLabel = new Label { Text = "Servidores encontrados", Dock = DockStyle.Top, Height = 26, Padding = new Padding(0, 6, 0, 0) };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(0, 8, 0, 0) };
        actions.Controls.Add(_connect);
        actions.Controls.Add(_search);

        // Docked controls are laid out in reverse order of addition. So actions takes the bottom
        // edge first and _status sits above it, while intro, urlLabel, _url and foundLabel stack
        // from the top. _found, added first, fills the remaining space.
        Controls.Add(_found);
        Controls.Add(foundLabel);
        Controls.Add(_url);
        Controls.Add(urlLabel);
        Controls.Add(intro);
        Controls.Add(_status);
        Controls.Add(actions);

        _url.Text = current ?? "";
        AcceptButton = _connect;

        _found.SelectedIndexChanged += (_, _) =>
        {
            // The type test ignores any list item that is not a Discovery.Found.
            if (_found.SelectedItem is Discovery.Found f) _url.Text = f.Url;
        };
        _found.DoubleClick += async (_, _) => await ConnectAsync();
        _search.Click += async (_, _) => await SearchAsync();
        _connect.Click += async (_, _) => await ConnectAsync();
        Shown += async (_, _) => { if (string.IsNullOrWhiteSpace(_url.Text)) await SearchAsync(); };
    }

    private async Task SearchAsync()
    {
        _search.Enabled = false;
        _status.Text = "Procurando servidores na rede…";
        _found.Items.Clear();
        var list = await Discovery.SearchAsync(TimeSpan.FromSeconds(2));
        foreach (var f in list) _found.Items.Add(f);
        _status.Text = list.Count == 0
            ? "Nenhum servidor respondeu. Digite o endereço (ex.: http://192.168.0.10:5080)."
            : $"{list.Count} servidor(es) encontrado(s).";
        // A single result is selected automatically, and the SelectedIndexChanged handler then
        // copies its Url into the text box.
        if (list.Count == 1) _found.SelectedIndex = 0;
        _search.Enabled = true;
    }

    private async Task ConnectAsync()
    {
        var url = Normalize(_url.Text);
        if (url is null) { MessageBox.Show(this, "Endereço inválido. Informe, por exemplo, http://servidor:5080.", "RalviLor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        _connect.Enabled = false;
        _status.Text = "Verificando o servidor…";
        try
        {
            using var resp = await Http.GetAsync(url + "/api/setup/status");
            if (resp.IsSuccessStatusCode)
            {
                string? name = null;
                try
                {
                    // Reading the company name is optional. A body that is not JSON, or that lacks
                    // companyName, still counts as a valid server.
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                    if (doc.RootElement.TryGetProperty("companyName", out var n))
                        name = n.GetString();
                }
                catch { /* resposta sem JSON válido — basta o endpoint responder 2xx */ }

                SelectedUrl = url;
                var who = string.IsNullOrWhiteSpace(name) ? url : $"{name} ({url})";
                MessageBox.Show(this, $"Conectado ao RalviLor: {who}\nO aplicativo será reiniciado para usar este servidor.",
                    "RalviLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _status.Text = $"O endereço respondeu com HTTP {(int)resp.StatusCode}.";
        }
        catch (Exception ex)
        {
            // Any other failure, such as DNS or a refused connection, gets the generic message.
            _status.Text = ex is TaskCanceledException ? "Tempo esgotado — verifique o endereço e a rede." : "Não foi possível conectar a esse endereço.";
        }
        finally
        {
            _connect.Enabled = true;
        }
    }

    /// <summary>Normaliza para <c>scheme://host:porta</c> (porta padrão 5080; aceita só host/IP). Null se inválido.</summary>
    public static string? Normalize(string? text)
    {
        // A null or blank input, including one made only of slashes, ends up empty and returns
        // null.
        text = text?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(text)) return null;
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        var authority = text.Substring(text.IndexOf("://", StringComparison.Ordinal) + 3).Split('/')[0];
        var port = authority.LastIndexOf(':') > authority.LastIndexOf(']') ? uri.Port : 5080;  // os ':' de um IPv6 ficam dentro dos colchetes
        return $"{uri.Scheme}://{uri.Host}:{port}";
    }
}
