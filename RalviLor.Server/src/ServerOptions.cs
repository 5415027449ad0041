using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RalviLor.Server;

/// <summary>Configuração do servidor (seção "Server" do appsettings.json).</summary>
public sealed class ServerOptions
{
    public int Port { get; set; } = 5080;
    /// <summary>Porta UDP da descoberta automática; o aplicativo procura o servidor nela.</summary>
    public int DiscoveryPort { get; set; } = 5081;
    /// <summary>Pasta do banco, dos arquivos e dos backups; o Program a torna um caminho completo.</summary>
    public string DataDirectory { get; set; } = "data";
    public string FilesDirectory => Path.Combine(DataDirectory, "files");
    public int MaxUploadMb { get; set; } = 25;

    /// <summary>Endereços IPv4 desta máquina na rede, como o aplicativo os digita.</summary>
    public List<string> LanAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => $"http://{a.Address}:{Port}")
        .ToList();
}
