/*
 * Builds and checks daily one-time codes: a random request code is keyed with a hex secret, the
 * trimmed lowercase user name and the day, and the resulting code is compared with the typed one
 * using only their digits.
 */
namespace RalviLor.Server.Endpoints;

/// <summary>Master code diario: HMAC-SHA256(secreto, usuario|codigo|AAAAMMDD)
/// en 8 digitos (NNNN-NNNN). El servidor lo calcula y el admin se lo dicta.</summary>
public static class MasterCodes
{
    /// <summary>
    /// Uses local time, so the code rolls over at local midnight.
    /// </summary>
    public static string Today() => DateTime.Now.ToString("yyyyMMdd");
    /// <summary>
    /// Each group is 100–999, e.g. "123-456".
    /// </summary>
    public static string NewRequestCode() =>
        $"{System.Security.Cryptography.RandomNumberGenerator.GetInt32(100, 1000)}-{System.Security.Cryptography.RandomNumberGenerator.GetInt32(100, 1000)}";

    public static string Compute(string secret, string username, string requestCode, string day)
    {
        // The request code is reduced to digits, so "123-456" and "123456" give the same code.
        var payload = System.Text.Encoding.UTF8.GetBytes(
            $"{username.Trim().ToLowerInvariant()}|{Digits(requestCode)}|{day}");
        var mac = System.Security.Cryptography.HMACSHA256.HashData(
            Convert.FromHexString(secret), payload);
        // Takes the first four MAC bytes in machine byte order, mod 10^8, zero-padded: 42 becomes
        // "00000042", shown as "0000-0042".
        var eight = (BitConverter.ToUInt32(mac, 0) % 100_000_000).ToString("D8");
        return eight[..4] + "-" + eight[4..];
    }

    /// <summary>
    /// A null code yields an empty string.
    /// </summary>
    public static string Digits(string code) => new(code?.Where(char.IsDigit).ToArray() ?? []);

    /// <summary>
    /// Dashes and spaces are ignored; inputs of different digit counts return false.
    /// </summary>
    public static bool Matches(string expected, string typed) =>
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(Digits(expected)),
            System.Text.Encoding.ASCII.GetBytes(Digits(typed)));
}
