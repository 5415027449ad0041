/*
 * Checks three text inputs, each method returning null when the value is acceptable and a
 * Portuguese error message otherwise.
 */
using System.Security.Claims;
using RalviLor.Server.Auth;
using RalviLor.Server.Data;
using RalviLor.Server.Realtime;
using RalviLor.Server.Services;

namespace RalviLor.Server.Endpoints;

public static class Validate
{
    public static string? Username(string? v)
    {
        // Length limits apply to the trimmed text, so "  ab  " fails as two characters.
        if (string.IsNullOrWhiteSpace(v) || v.Trim().Length < 3 || v.Trim().Length > 40)
            return "O usuário deve ter de 3 a 40 caracteres: letras, números, ponto, hífen ou sublinhado.";
        // char.IsLetterOrDigit accepts any Unicode letter, so accented names like "joão" pass.
        return v.Trim().All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_') ? null
            : "O usuário deve ter de 3 a 40 caracteres: letras, números, ponto, hífen ou sublinhado.";
    }
    public static string? Name(string? v) => string.IsNullOrWhiteSpace(v) || v.Trim().Length > 80 ? "Informe um nome com até 80 caracteres." : null;
    /// <summary>
    /// The password is not trimmed, so six spaces pass; null fails.
    /// </summary>
    public static string? Password(string? v) => v is { Length: >= 6 } ? null : "A senha deve ter pelo menos 6 caracteres.";
}
