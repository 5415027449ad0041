namespace RalviLor.Server.Chat;

/// <summary>Conexões SignalR vivas por usuário: quem está online e com qual status.</summary>
public sealed class Presence
{
    /// <summary>Status que o usuário escolhe à mão ('available' é o padrão da coluna users.presence).</summary>
    public static readonly string[] ManualStates = ["available", "busy", "away"];

    private readonly Dictionary<long, HashSet<string>> _connections = new();

    /// <summary>Registra a conexão; true quando é a primeira do usuário (acabou de ficar online).</summary>
    public bool Connect(long userId, string connectionId)
    {
        lock (_connections)
        {
            var first = !_connections.TryGetValue(userId, out var set);
            if (first) _connections[userId] = set = [];
            set!.Add(connectionId);
            return first;
        }
    }

    /// <summary>Remove a conexão; true quando era a última do usuário (ficou offline).</summary>
    public bool Disconnect(long userId, string connectionId)
    {
        lock (_connections)
        {
            if (!_connections.TryGetValue(userId, out var set) || !set.Remove(connectionId) || set.Count > 0) return false;
            _connections.Remove(userId);
            return true;
        }
    }

    public bool IsOnline(long userId)
    {
        lock (_connections) return _connections.ContainsKey(userId);
    }

    public int OnlineCount
    {
        get { lock (_connections) return _connections.Count; }
    }

    /// <summary>"offline" sem conexão; senão o status escolhido pelo usuário.</summary>
    public string StatusOf(long userId, string? stored) => IsOnline(userId) ? stored ?? "available" : "offline";
}
