/*
 * Normalises dialled input, applies prefix rewrite rules and formats durations for display.
 */
namespace AlterPhone.Core.Models;

public static class NumberRules
{
    public static string Clean(string input)
    {
        // For example, "tel:+7 (495) 123-45-67;ext=1" loses the scheme, the part after ';' and the
        // punctuation, giving "+74951234567".
        var s = input.Trim();
        foreach (var scheme in new[] { "tel:", "callto:", "sips:", "sip:" })
            if (s.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) { s = s[scheme.Length..]; break; }
        var semi = s.IndexOf(';');
        if (semi >= 0) s = s[..semi];
        s = Uri.UnescapeDataString(s).Trim();
        // Input containing '@' is kept as an address after decoding, without filtering.
        if (s.Contains('@')) return s;
        return new string(s.Where(c => char.IsLetterOrDigit(c) || c is '+' or '*' or '#').ToArray());
    }

    public static string Rewrite(string number, IEnumerable<string> rules)
    {
        foreach (var rule in rules)
        {
            // Rules read "prefix=>replacement" and the first match wins, so "8=>+7" turns
            // "84951234567" into "+74951234567".
            var p = rule.Split("=>", 2);
            if (p.Length != 2) continue;
            var match = p[0].Trim();
            if (match.Length == 0) continue;
            if (number.StartsWith(match, StringComparison.Ordinal))
                return p[1].Trim() + number[match.Length..];
        }
        return number;
    }

    public static string FormatDuration(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"h\:mm\:ss")
        : t.ToString(@"m\:ss");

    /// <summary>
    /// 3725 seconds show as "1 ч 2 мин"; once an hour is reached, the seconds are dropped.
    /// </summary>
    public static string FormatTalkTime(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours} ч {t.Minutes} мин"
        : t.TotalMinutes >= 1
            ? $"{(int)t.TotalMinutes} мин {t.Seconds} с"
            : $"{t.Seconds} с";
}
