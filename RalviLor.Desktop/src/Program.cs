/*
 * Entry point that keeps one instance per user session: a later launch sets a named event and
 * exits, and the first instance shows its window when that event fires. The first instance loads
 * settings, applies a `--server=` argument or asks for a server on first run, then runs MainForm,
 * tray-only when `--minimized` is passed.
 */
using System.Drawing;
using System.Threading;

namespace RalviLor.Desktop;

internal static class Program
{
    public static Icon AppIcon { get; private set; } = SystemIcons.Application;

    [STAThread]
    private static void Main(string[] args)
    {
        // Um só aplicativo por usuário — a segunda execução só traz a janela.
        using var mutex = new Mutex(true, @"Local\RalviLor.Desktop", out var firstInstance);
        // Auto-reset means each Set releases exactly one wait of the listener loop.
        using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\RalviLor.Desktop.Show");
        if (!firstInstance)
        {
            showSignal.Set();
            return;
        }

        ApplicationConfiguration.Initialize();
        // Falls back to the generic application icon when none can be read from the executable.
        AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;

        var settings = ClientSettings.Load();

        // Implantação gerenciada (--server=...): aplica o endereço antes da janela.
        if (args.FirstOrDefault(a => a.StartsWith("--server=", StringComparison.OrdinalIgnoreCase)) is { } server
            && ServerForm.Normalize(server["--server=".Length..]) is { } normalized)
        {
            // Applied only when Normalize accepts the address; otherwise the stored one is kept.
            settings.ServerUrl = normalized;
            settings.Save();
        }

        if (string.IsNullOrWhiteSpace(settings.ServerUrl))
        {
            using var first = new ServerForm(null);
            // Cancelling the first-run dialog exits; confirming also turns on start with Windows.
            if (first.ShowDialog() != DialogResult.OK || first.SelectedUrl is null) return;
            settings.ServerUrl = first.SelectedUrl;
            settings.Save();
            ClientSettings.StartWithWindows = true;
        }

        var main = new MainForm(settings, startMinimized: args.Contains("--minimized"));

        // Instância única: novo toque (atalho do Windows / segunda execução) só abre a janela.
        var listener = new Thread(() =>
        {
            // Each signal is marshalled to the UI thread; the thread is a background thread, so it
            // does not keep the process alive.
            while (showSignal.WaitOne())
                main.BeginInvoke(main.ShowWindow);
        }) { IsBackground = true };
        listener.Start();

        Application.Run(main);
    }
}
