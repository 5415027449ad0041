namespace RalviLor.Server.Endpoints;

/// <summary>Sesiones vivas por conexion SignalR (telemetria).</summary>
public sealed class Sessions
{
    public sealed record Info(long UserId, string ConnectionId, string Ip,
        string Machine, string WindowsUser, string Client, string Since);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Info> _byConnection = new();

    public void Set(Info info) => _byConnection[info.ConnectionId] = info;
    public void Remove(string connectionId) => _byConnection.TryRemove(connectionId, out _);
    public IEnumerable<Info> ForUser(long userId) =>
        _byConnection.Values.Where(s => s.UserId == userId).OrderBy(s => s.Since);
    public IEnumerable<Info> All => _byConnection.Values;
}
