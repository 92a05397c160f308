/*
 * Turns pasted account text into SIP account fields. ParseMany splits text into lines and runs
 * Parse on each; when a line fails, TryColumn tries to read it and the lines after it as a login,
 * password and server column. Parse normalizes the scheme, the transport parameter and the
 * separators, then tries the colon form, the at form and the space form, in that order. TryPort,
 * TrySplitHostPort and IsValidHost decide what counts as a port or a server, and Explain picks the
 * error text when nothing matches. Guess does a looser split for a form with separate fields, and
 * ToAccount turns a successful parse into a saved Account.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace AlterPhone.Core.Models;

/// <summary>
/// Loose result of Guess: fields are empty strings and Port is null when that part was not found.
/// </summary>
public sealed record AccountGuess(string Username, string Password, string Server, int? Port);

/// <summary>
/// Parses account details of the forms found in the wild — one-liners, pasted
/// from email, with or without the port, with or without the scheme:
///
///     2016:secret:pbx.example:5080
///     sip:2016:secret:host.example:5080
///     Login: 2016 / Password: secret / Server: host.example / Port: 5080
///     2016:secret@host.example
/// </summary>
public static class AccountParser
{
    /// <summary>
    /// Returns one result per account found, failed lines included, in input order. Lines are
    /// trimmed, and blank lines and lines starting with '#' are dropped first, so a column paste
    /// with blank lines between its values still counts as consecutive lines.
    /// </summary>
    public static IReadOnlyList<ParseResult> ParseMany(string text)
    {
        var lines = text
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToList();

        var results = new List<ParseResult>();
        for (var i = 0; i < lines.Count; i++)
        {
            var single = Parse(lines[i]);
            // A failed line may start a column paste. When TryColumn takes it, the loop skips the
            // lines it used: with used = 4, i moves on by 3 here and by 1 in the loop header.
            if (!single.Ok && TryColumn(lines, i, out var column, out var used))
            {
                results.Add(column);
                i += used - 1;
            }
            else
            {
                results.Add(single);
            }
        }

        return results;
    }

    /// <summary>
    /// Parses one line. The result keeps the untouched input line for display and carries either
    /// the account or an error message, never both.
    /// </summary>
    public static ParseResult Parse(string line)
    {
        var s = line.Trim();
        SipTransport? transport = null;

        // A sip: prefix is simply dropped, while sips: also sets TLS, which an explicit transport
        // parameter below can still override.
        if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            s = s[4..];
        }
        else if (s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
        {
            s = s[5..];
            transport = SipTransport.Tls;
        }

        // 11 is the length of ";transport=". The value runs to the next ';', and an unknown value
        // keeps the transport found so far. Everything from the parameter onward is cut off, so
        // later parameters never reach the host.
        var semicolon = s.IndexOf(";transport=", StringComparison.OrdinalIgnoreCase);
        if (semicolon >= 0)
        {
            transport = ParseTransport(s[(semicolon + 11)..].Split(';')[0]) ?? transport;
            s = s[..semicolon];
        }

        // Table-pasted lines — "2016    pass    sip.host    5060" — become
        // colon-joined; semicolon-separated ones likewise.
        if (s.Contains('\t'))
        {
            // Empty cells are dropped, so several tabs in a row count as one separator.
            s = string.Join(':', s.Split('\t', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()));
        }
        else if (!s.Contains(':') && s.Contains(';'))
        {
            // Semicolons become separators only when there is no colon, so a semicolon inside a
            // password on a colon line stays part of the password.
            s = s.Replace(';', ':');
        }

        // Used only by the space-separated fallback below.
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // 2016:pass:host, 2016:pass:host:port, user:pass@host, user:pass@host:port
        var parsed = TryColonForm(s, out var user, out var pass, out var host, out var port)
            || TryAtForm(s, out user, out pass, out host, out port);

        // Space-separated: "2016 secret host 5080"
        if (!parsed && parts.Length is 3 or 4 && TryColonForm(string.Join(':', parts), out user, out pass, out host, out port))
        {
            parsed = true;
        }

        if (parsed)
        {
            // Reached only after a form matched, so an empty login or password gets its own
            // message instead of the generic one from Explain. Example: ":secret:host" passes
            // TryColonForm with user "" and stops here.
            if (user.Length == 0)
            {
                return Fail(line, "Пустой логин");
            }

            if (pass.Length == 0)
            {
                return Fail(line, "Пустой пароль");
            }

            return new ParseResult(line, new ParsedAccount(user, pass, host, port, transport), null);
        }

        // Explain gets the normalized string, so colons produced from tabs or semicolons count in
        // its checks.
        return Fail(line, Explain(s));
    }

    /// <summary>
    /// Reads user:pass:host or user:pass:host:port. The last part is a port only when there are at
    /// least four parts and the part before it is a valid host. Every part between the first one
    /// and the host is joined back into the password, so a password may contain colons. Example:
    /// "2016:a:b:pbx.example:5080" gives end 3, password "a:b", host "pbx.example" and port 5080.
    /// </summary>
    private static bool TryColonForm(string s, out string user, out string pass, out string host, out int? port)
    {
        user = pass = host = "";
        port = null;
        var p = s.Split(':');
        if (p.Length < 3)
        {
            return false;
        }

        int end;
        if (p.Length >= 4 && TryPort(p[^1], out var tailPort) && IsValidHost(p[^2].Trim()))
        {
            end = p.Length - 2;        // user:pass:host:port
            port = tailPort;
        }
        else if (IsValidHost(p[^1].Trim().TrimEnd('/')))
        {
            end = p.Length - 1;        // user:pass:host
        }
        else
        {
            // Example: "2016:secret:5080" ends here, because with three parts 5080 is not taken as
            // a port, and a host needs a letter.
            return false;
        }

        user = p[0].Trim();
        pass = string.Join(':', p.Skip(1).Take(end - 1));
        host = p[end].Trim().TrimEnd('/');
        return true;
    }

    /// <summary>
    /// Reads user:pass@host with an optional port. The last '@' splits off the server, so a
    /// password may contain '@', and the first ':' before it splits login from password, so a
    /// password may also contain ':'. The login is trimmed but the password is not, and an empty
    /// login, with '@' or ':' at index 0, fails.
    /// </summary>
    private static bool TryAtForm(string s, out string user, out string pass, out string host, out int? port)
    {
        user = pass = host = "";
        port = null;
        var at = s.LastIndexOf('@');
        if (at <= 0 || !TrySplitHostPort(s[(at + 1)..], out host, out port))
        {
            return false;
        }

        var before = s[..at];
        var colon = before.IndexOf(':');
        if (colon <= 0)
        {
            return false;
        }

        user = before[..colon].Trim();
        pass = before[(colon + 1)..];
        return true;
    }

    /// <summary>Spreadsheet paste — a column of logins, then passwords, then servers.</summary>
    private static bool TryColumn(List<string> lines, int start, out ParseResult result, out int used)
    {
        // The second and third lines must not parse as accounts on their own, so a list of full
        // one-line accounts is never regrouped into columns. Each value has its label stripped,
        // the login may not contain a space, and result is left null whenever false is returned.
        result = null!;
        used = 0;
        if (start + 2 >= lines.Count ||
            Parse(StripLabel(lines[start + 1])).Ok ||
            Parse(StripLabel(lines[start + 2])).Ok)
        {
            return false;
        }

        var user = StripLabel(lines[start]);
        var pass = StripLabel(lines[start + 1]);
        if (user.Length == 0 || pass.Length == 0 || user.Contains(' '))
        {
            return false;
        }

        if (!TrySplitHostPort(StripLabel(lines[start + 2]), out var host, out var port))
        {
            return false;
        }

        used = 3;
        // A fourth line is taken as the port only when the server line carried none and it does
        // not start the next column account, whose login may be a number too.
        if (port is null && start + 3 < lines.Count && TryPort(StripLabel(lines[start + 3]), out var tailPort)
            && !TryColumn(lines, start + 3, out _, out _))
        {
            port = tailPort;
            used = 4;
        }

        // The display text masks the password with one bullet per character, up to eight: a
        // 6-character password shows six bullets and a 12-character one shows eight. Transport is
        // always left unset for column pastes.
        result = new ParseResult(
            $"{user} / {new string('•', Math.Min(pass.Length, 8))} / {host}{(port is null ? "" : ":" + port)}",
            new ParsedAccount(user, pass, host, port, null),
            null);
        return true;
    }

    /// <summary>
    /// All three alternatives capture the value in group v. English labels need whitespace after
    /// ':' or '=', the Russian labels and ip allow none, and a bare leading ':' or '=' is also
    /// removed. Matching ignores case, and the rest of the line becomes the value.
    /// </summary>
    private static readonly Regex LabelPrefix = new(
        @"^(login|user|username|password|pass|server|host|ip|domain|port)\s*[:=]\s+(?<v>.+)$|^(логин|пользователь|номер|пароль|сервер|хост|адрес|домен|порт|ip)\s*[:=]\s*(?<v>.+)$|^[:=]\s*(?<v>.+)$",
        RegexOptions.IgnoreCase);

    private static string StripLabel(string line)
    {
        var match = LabelPrefix.Match(line.Trim());
        // A line with no recognized label comes back only trimmed. Example: "Password: secret"
        // gives "secret", while "Password:secret" stays unchanged because English labels need a
        // space.
        return match.Success ? match.Groups["v"].Value.Trim() : line.Trim();
    }

    /// <summary>
    /// Returns the most specific message it can. A numeric but out-of-range last part gives the
    /// port-range message; fewer than three colon parts with no '@' gives the missing-parts
    /// message; anything else is blamed on the server address. Example: "2016:secret:host:70000"
    /// gets the port message.
    /// </summary>
    private static string Explain(string s)
    {
        var parts = s.Split(':');
        if (parts.Length >= 2)
        {
            var portText = parts[^1].Trim();
            if (portText.All(char.IsDigit) && portText.Length > 0 && !TryPort(parts[^1], out _))
            {
                return "Неверный порт (1–65535)";
            }
        }

        if (parts.Length < 3 && !s.Contains('@'))
        {
            return "Не хватает частей: нужно логин:пароль:сервер";
        }

        return "Не нашёл адрес сервера — проверьте IP или домен";
    }

    /// <summary>Splits "host:port"; the port is optional.</summary>
    public static bool TrySplitHostPort(string text, out string host, out int? port)
    {
        // A trailing slash is trimmed first. A colon at index 0, or a leading '[', leaves the text
        // unsplit. Text after the last colon must be a valid port or the whole call fails, so
        // "host.example:abc" is rejected rather than read as a host. Example: "pbx.example:5080/"
        // gives host "pbx.example" and port 5080.
        host = text.Trim().TrimEnd('/');
        port = null;

        var colon = host.LastIndexOf(':');
        if (colon > 0 && !host.StartsWith('['))
        {
            if (!TryPort(host[(colon + 1)..], out var p))
            {
                return false;
            }

            port = p;
            host = host[..colon];
        }

        return IsValidHost(host);
    }

    private static bool TryPort(string text, out int port)
    {
        // NumberStyles.None rejects signs and separators, so "+5060" and "5 060" fail. Values
        // outside 1–65535, zero included, fail as well.
        if (int.TryParse(text.Trim(), System.Globalization.NumberStyles.None, null, out port))
        {
            return port is > 0 and <= 65535;
        }

        return false;
    }

    /// <summary>
    /// Case and surrounding spaces are ignored. Any other value gives null, so callers can keep
    /// their fallback.
    /// </summary>
    public static SipTransport? ParseTransport(string value) => value.Trim().ToLowerInvariant() switch
    {
        "udp" => SipTransport.Udp,
        "tcp" => SipTransport.Tcp,
        "tls" => SipTransport.Tls,
        _ => null
    };

    /// <summary>
    /// Accepts IPs, DNS names and short internal hostnames like "250955.office.branch.example"
    /// or "office.example".
    /// </summary>
    public static bool IsValidHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || host.Length > 253)
        {
            return false;
        }

        var bare = host.Trim('[', ']');
        if ((bare.Count(c => c == '.') == 3 && bare.All(c => char.IsDigit(c) || c == '.')) || bare.Contains(':'))
        {
            return IPAddress.TryParse(bare, out _);
        }

        return host.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_')
               && host.Any(char.IsLetter)
               && !host.StartsWith('.') && !host.EndsWith('.') && !host.StartsWith('-');
    }

    /// <summary>For the account window, which shows them in separate fields.</summary>
    public static AccountGuess Guess(string text)
    {
        // Unlike Parse, this never fails. Each line has its label stripped, empty results are
        // dropped, and whatever is found lands in the matching field.
        var lines = text
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(StripLabel)
            .Where(l => l.Length > 0)
            .ToList();

        if (lines.Count == 0)
        {
            return new AccountGuess("", "", "", null);
        }

        // Two or more lines are read as a column: login, password, then server. The port comes
        // from the server line or, failing that, from a fourth line. A server that is not a valid
        // host is kept as typed so the user can correct it.
        if (lines.Count >= 2)
        {
            var server = lines.Count > 2 ? lines[2] : "";
            int? serverPort = null;
            if (TrySplitHostPort(server, out var host, out var parsedPort))
            {
                server = host;
                serverPort = parsedPort;
            }

            if (serverPort is null && lines.Count > 3 && TryPort(lines[3], out var p))
            {
                serverPort = p;
            }

            return new AccountGuess(lines[0], lines[1], server, serverPort);
        }

        // A single line is split on ':' after a sip: prefix is dropped; only that prefix is
        // removed here.
        var line = lines[0];
        if (line.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            line = line[4..];
        }

        var parts = line.Split(':');
        if (parts.Length == 1)
        {
            return new AccountGuess(line.Trim(), "", "", null);
        }

        if (parts.Length == 2)
        {
            // With two parts, the last '@' in the second part splits the password from the server.
            var at = parts[1].LastIndexOf('@');
            return at > 0
                ? new AccountGuess(parts[0].Trim(), parts[1][..at], parts[1][(at + 1)..].Trim(), null)
                : new AccountGuess(parts[0].Trim(), parts[1], "", null);
        }

        // A numeric last part counts as the port only when there are four or more parts. With
        // exactly three, as in "2016:secret:5080", that part becomes the host and the port is set
        // back to null. The parts between the login and the host form the password.
        var port = TryPort(parts[^1], out var tail) ? tail : (int?)null;
        var hostAt = port is not null && parts.Length >= 4 ? parts.Length - 2 : parts.Length - 1;
        if (port is not null && hostAt == parts.Length - 1)
        {
            port = null;
        }

        return new AccountGuess(
            parts[0].Trim(),
            string.Join(':', parts.Skip(1).Take(hostAt - 1)),
            parts[hostAt].Trim(),
            port);
    }

    private static ParseResult Fail(string line, string error) => new(line, null, error);

    /// <summary>Turns a paste-times parse into a saved account, dropping defaults so the list stays tidy.</summary>
    public static Account ToAccount(ParsedAccount parsed, AppSettings settings) => new()
    {
        Username = parsed.Username,
        Server = parsed.Server,
        Port = parsed.Port is { } port && port != settings.Network.DefaultPort ? port : null,
        Transport = parsed.Transport is { } tr && tr != settings.Network.DefaultTransport ? tr : null,
        Label = "",
        ColorIndex = settings.Accounts.Count,
        Password = parsed.Password
    };
}
