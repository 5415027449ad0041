using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RalviLor.Desktop;

/// <summary>
/// Descoberta automática: manda a pergunta do servidor (RALVILOR_DISCOVER) por UDP para a rede local e
/// junta as respostas "RALVILOR|porta|empresa". RALVILOR_DISCOVERY_ADDRESS troca o destino (broadcast)
/// por outro endereço, por exemplo 127.0.0.1.
/// </summary>
public static class Discovery
{
    /// <summary>A mesma porta do DiscoveryPort do servidor.</summary>
    public const int Port = 5081;
    private const string Probe = "RALVILOR_DISCOVER";

    public sealed record Found(string Url, string Company, string Address)
    {
        public override string ToString() => $"{Company} ({Address})";
    }

    public static async Task<List<Found>> SearchAsync(TimeSpan timeout)
    {
        var target = IPAddress.TryParse(Environment.GetEnvironmentVariable("RALVILOR_DISCOVERY_ADDRESS"), out var address)
            ? address : IPAddress.Broadcast;
        var found = new List<Found>();
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        var probe = Encoding.UTF8.GetBytes(Probe);
        await udp.SendAsync(probe, probe.Length, new IPEndPoint(target, Port));

        var deadline = DateTime.UtcNow + timeout;
        for (var left = timeout; left > TimeSpan.Zero; left = deadline - DateTime.UtcNow)
        {
            var receive = udp.ReceiveAsync();
            if (await Task.WhenAny(receive, Task.Delay(left)) != receive) break;
            var answer = receive.Result;
            var parts = Encoding.UTF8.GetString(answer.Buffer).Split(new[] { '|' }, 3);
            if (parts.Length != 3 || parts[0] != "RALVILOR" || !int.TryParse(parts[1], out var port)) continue;
            var server = $"{answer.RemoteEndPoint.Address}:{port}";
            if (found.TrueForAll(f => f.Address != server))
                found.Add(new Found("http://" + server, parts[2], server));
        }
        return found;
    }
}
