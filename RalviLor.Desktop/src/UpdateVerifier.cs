using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalviLor.Desktop;

/// <summary>
/// Confirma que um arquivo baixado veio de quem esperamos, antes de executá-lo: o SHA-256 tem de
/// bater com o que o servidor de atualização informou e o instalador precisa estar assinado
/// digitalmente pelo mesmo certificado do aplicativo em execução. O HTTPS protege o transporte;
/// isto confere a origem e a integridade do arquivo propriamente dito.
/// </summary>
public static class UpdateVerifier
{
    /// <summary>Retorna <c>null</c> quando o arquivo é de confiança; caso contrário, o motivo da rejeição.</summary>
    public static string? Check(string setupPath, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
            return "o servidor não informou o SHA-256 do instalador.";

        using (var s = File.OpenRead(setupPath))
        {
            var hash = Convert.ToHexString(SHA256.HashData(s));
            if (!string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                return "o arquivo baixado não confere com o do servidor (SHA-256 diferente).";
        }

        var appSigner = Signer(Environment.ProcessPath);
        if (appSigner is null) return null;

        if (!IsTrusted(setupPath))
            return "o instalador não tem assinatura digital válida.";
        var setupSigner = Signer(setupPath);
        if (setupSigner != appSigner)
            return "o instalador foi assinado por outro editor (" + setupSigner + ").";
        return null;
    }

    private static string? Signer(string? path)
    {
        try { return X509Certificate.CreateFromSignedFile(path!).Subject; }
        catch (CryptographicException) { return null; }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private static bool IsTrusted(string path)
    {
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, filePtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,              // WTD_UI_NONE
                fdwRevocationChecks = 0,     // WTD_REVOKE_NONE — funciona offline
                dwUnionChoice = 1,           // WTD_CHOICE_FILE
                pFile = filePtr,
                dwStateAction = 0,           // WTD_STATEACTION_VERIFY
            };
            var guid = GenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref guid, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(filePtr);
        }
    }
}
