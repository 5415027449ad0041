using System.Collections.Concurrent;

namespace RalviLor.Server.Endpoints;

/// <summary>
/// Freia o login após cinco erros seguidos na mesma origem para interromper tentativas de adivinhação de senha.
/// O bloqueio é em memória; reiniciar o servidor o limpa, o que é aceitável em uma rede local interna.
/// </summary>
public sealed class LoginThrottle
{
    private readonly ConcurrentDictionary<string, (int Failures, DateTime LockedUntilUtc)> _state = new();

    public bool IsBlocked(string key)
    {
        // An expired lock reads as not blocked even though its entry stays in the dictionary.
        return _state.TryGetValue(key, out var s) && s.LockedUntilUtc > DateTime.UtcNow;
    }

    public void Fail(string key)
    {
        // The fifth consecutive failure locks the key for five minutes and resets the count to
        // zero, so after expiry another five failures are needed.
        _state.AddOrUpdate(key,
            _ => (1, DateTime.MinValue),
            (_, s) => s.Failures + 1 >= 5 ? (0, DateTime.UtcNow.AddMinutes(5)) : (s.Failures + 1, s.LockedUntilUtc));
    }

    public void Success(string key) => _state.TryRemove(key, out _);
}
