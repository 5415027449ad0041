/*
 * Answers LAN discovery probes over UDP so clients can find this server. The service binds the
 * discovery port on all interfaces, reads datagrams until shutdown and replies to each exact Probe
 * text with the HTTP port and company name. If the port cannot be bound, it logs a warning and
 * stops, and the server keeps running without discovery.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Hosting;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;

namespace RalviLor.Server.Endpoints;

public sealed class DiscoveryService(ServerOptions options, Db db, ILogger<DiscoveryService> logger) : BackgroundService
{
    public const string Probe = "RALVILOR_DISCOVER";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, options.DiscoveryPort)) { EnableBroadcast = true };
        }
        catch (SocketException ex)
        {
            logger.LogWarning(ex, "Descoberta automática desativada: porta UDP {Port} em uso.", options.DiscoveryPort);
            return;
        }

        using (udp)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var received = await udp.ReceiveAsync(stoppingToken);
                    // Only an exact UTF-8 match is answered. Any other payload, including the
                    // probe with a trailing newline, is ignored without a reply.
                    if (Encoding.UTF8.GetString(received.Buffer) != Probe) continue;
                    // The reply format is "RALVILOR|<port>|<company>", and the company name is
                    // read again on every probe so a rename shows up immediately.
                    var answer = Encoding.UTF8.GetBytes($"RALVILOR|{options.Port}|{db.GetSetting("company_name") ?? "RalviLor"}");
                    // The reply goes back to the sender's address and port. A socket error on one
                    // exchange is logged at debug level and the loop keeps listening.
                    await udp.SendAsync(answer, received.RemoteEndPoint, stoppingToken);
                }
                catch (OperationCanceledException) { return; }
                catch (SocketException ex) { logger.LogDebug(ex, "Falha ao responder descoberta."); }
            }
        }
    }
}
