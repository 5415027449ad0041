using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RalviLor.Desktop;

/// <summary>
/// Os membros do .NET 6+ que estes arquivos usam e o .NET Framework 4.8 não tem, como membros de extensão.
/// </summary>
internal static class Net48
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>Texto de dica da caixa vazia (EM_SETCUEBANNER do Windows).</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    box.HandleCreated += (_, _) => SendMessage(box.Handle, 0x1501, (IntPtr)1, value);
            }
        }
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(SHA256)
    {
        public static byte[] HashData(Stream source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }
    }

    extension(Environment)
    {
        /// <summary>Caminho do executável do aplicativo.</summary>
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, string lParam);
}
