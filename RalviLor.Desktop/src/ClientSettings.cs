using System.Text.Json;
using Microsoft.Win32;

namespace RalviLor.Desktop;

/// <summary>
/// Configuração do aplicativo por usuário: JSON em %LOCALAPPDATA%\RalviLor, ao lado da pasta do WebView2.
/// </summary>
public sealed class ClientSettings
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "RalviLor";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviLor", "settings.json");

    public string? ServerUrl { get; set; }

    /// <summary>Configuração salva; sem arquivo (ou ilegível), uma nova, sem servidor.</summary>
    public static ClientSettings Load()
    {
        try { return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath)) ?? new ClientSettings(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new ClientSettings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }

    /// <summary>Valor "RalviLor" na chave Run do usuário: o Windows abre o aplicativo na bandeja (--minimized) no login.</summary>
    public static bool StartWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --minimized");
            else key.DeleteValue(RunValue, false);
        }
    }
}
