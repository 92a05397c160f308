/*
 * Parses an Outline Shadowsocks access key into method, password, host, port and name. TryParse
 * cuts the scheme, fragment and trailing options, then handles either base64 user info before '@'
 * or a fully base64 body, both through DecodeBase64. Any failure returns false with a Russian
 * error text instead of throwing.
 */
namespace AlterPhone.Core.Network;

/// <summary>
/// Ключ доступа Outline Shadowsocks формата ss://&lt;base64(method:password)&gt;@host:port#имя или
/// ss://&lt;base64(method:password@host:port)&gt;#имя.
/// </summary>
public sealed record OutlineKey(string Method, string Password, string Host, int Port, string Name)
{
    public static bool TryParse(string? key, out OutlineKey? result, out string error)
    {
        result = null; error = "";
        if (string.IsNullOrWhiteSpace(key)) { error = "ключ не указан"; return false; }
        key = key.Trim();
        if (!key.StartsWith("ss://", StringComparison.OrdinalIgnoreCase))
        { error = "ключ должен начинаться с ss://"; return false; }

        // Bad base64, a missing '@' or colon, or a non-numeric port all throw in here and land in
        // the catch, which leaves result null and sets one generic error.
        try
        {
            string body = key[5..];
            string name = "";
            // The percent-decoded text after '#' becomes Name. Anything after '?', or after a '/'
            // past the last '@', such as plugin options, is dropped: base64 itself may hold '/'.
            int hash = body.IndexOf('#');
            if (hash >= 0) { name = Uri.UnescapeDataString(body[(hash + 1)..]); body = body[..hash]; }
            int q = body.Contains('@') ? body.IndexOfAny(['?', '/'], body.LastIndexOf('@')) : body.IndexOf('?');
            if (q >= 0) body = body[..q];

            string userinfo, hostPort;
            int at = body.LastIndexOf('@');
            if (at >= 0)
            {   // SIP002: base64(метод:пароль)@хост:порт
                userinfo = DecodeBase64(Uri.UnescapeDataString(body[..at]));
                hostPort = body[(at + 1)..];
            }
            else
            {   // Legacy: base64(метод:пароль@хост:порт) целиком
                var whole = DecodeBase64(body);
                at = whole.LastIndexOf('@');
                if (at < 0) throw new FormatException();
                userinfo = whole[..at];
                hostPort = whole[(at + 1)..];
            }

            // The method ends at the first colon, so a password may contain colons. The port
            // starts at the last colon, so a host like [::1] keeps its own colons before the
            // brackets are trimmed. A colon at index 0, or no colon, means an empty part and is
            // rejected.
            int firstColon = userinfo.IndexOf(':');
            int lastColon = hostPort.LastIndexOf(':');
            if (firstColon <= 0 || lastColon <= 0) throw new FormatException();

            result = new OutlineKey(
                Method: userinfo[..firstColon],
                Password: userinfo[(firstColon + 1)..],
                Host: hostPort[..lastColon].Trim('[', ']'),
                Port: int.Parse(hostPort[(lastColon + 1)..]),
                Name: name);
            return true;
        }
        catch { error = "не удалось разобрать ключ Outline"; return false; }
    }

    private static string DecodeBase64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a 10-character input gets (4 - 2) % 4 = 2 '=' signs, an
        // 8-character one gets none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }
}
