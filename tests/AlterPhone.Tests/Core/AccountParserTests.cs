/*
 * Pins how AccountParser turns pasted text into SIP accounts. Parse reads one line, and ParseMany
 * reads mixed text: one-liners, labelled Login/Password/Server blocks, one-value-per-line columns,
 * tab-separated rows, comment lines and blank lines. Guess fills a form as far as the text allows,
 * even where Parse rejects it. ToAccount turns a parsed entry into a stored account. Show flattens
 * each result to one pipe-joined string, or "!" plus the error, so every case is a single string
 * comparison.
 */
using AlterPhone.Core.Models;

namespace AlterPhone.Tests.Core;

public class AccountParserTests
{
    /// <summary>
    /// An empty port or transport field means none was given; for example
    /// "2017|pw|host.example||Tcp" has no port.
    /// </summary>
    private static string Show(ParseResult r) => r.Account is { } a
        ? $"{a.Username}|{a.Password}|{a.Server}|{a.Port}|{a.Transport}"
        : "!" + r.Error;

    [Fact]
    public void ParseManyReadsOneLinersLabelledColumnsAndTables()
    {
        // Six results come out. The "#" line and the blank line yield nothing. The bare "5070"
        // after the 3001 block becomes that block's port. The last line fails because 70000 is
        // above 65535.
        var results = AccountParser.ParseMany(
            "# accounts\n2016:secret:pbx.example:5080\r\n\nsips:2017:pw@host.example;transport=tcp\n" +
            "Login: 3000\nPassword: pw0\nServer: office.example\n" +
            "Login: 3001\nPassword: p@ss word\nServer: office.example\n5070\n" +
            "4001\tpw4\tsip.host.example\t5060\n2016:pw:host.example:70000");

        Assert.Equal(new[]
        {
            "2016|secret|pbx.example|5080|",
            "2017|pw|host.example||Tcp",
            "3000|pw0|office.example||",
            "3001|p@ss word|office.example|5070|",
            "4001|pw4|sip.host.example|5060|",
            "!Неверный порт (1–65535)",
        }, results.Select(Show));
        // Eight bullets stand for the nine-character "p@ss word", so the mask does not follow the
        // password's length here.
        Assert.Equal("3001 / •••••••• / office.example:5070", results[3].Line);
    }

    [Theory]
    [InlineData("2016:a:b:host.example:5080", "2016|a:b|host.example|5080|")]
    [InlineData("2016 secret host.example 5080", "2016|secret|host.example|5080|")]
    [InlineData("2016;pw;host.example", "2016|pw|host.example||")]
    [InlineData("2016:pw:10.0.0.1:5060", "2016|pw|10.0.0.1|5060|")]
    [InlineData("sips:2016:pw:host.example", "2016|pw|host.example||Tls")]
    [InlineData("sips:2016:pw:host.example;transport=bogus", "2016|pw|host.example||Tls")]
    [InlineData("sips:2016:pw:host.example;transport=udp;lr", "2016|pw|host.example||Udp")]
    [InlineData(":pw:host.example", "!Пустой логин")]
    [InlineData("2016::host.example", "!Пустой пароль")]
    [InlineData("2016:pw", "!Не хватает частей: нужно логин:пароль:сервер")]
    [InlineData("2016:pw:999.1.1.1", "!Не нашёл адрес сервера — проверьте IP или домен")]
    [InlineData("2016:pw:5080", "!Не нашёл адрес сервера — проверьте IP или домен")]
    public void ParseRules(string line, string expected) => Assert.Equal(expected, Show(AccountParser.Parse(line)));

    [Fact]
    public void ColumnIsNotTakenWhenItsLinesParseOnTheirOwn()
    {
        // The lone "user" fails by itself instead of being joined with the next lines as a column,
        // because those lines already parse on their own.
        var results = AccountParser.ParseMany("user\n2016:pw:a.example\n2017:pw:b.example");
        Assert.Equal(new[] { "!Не хватает частей: нужно логин:пароль:сервер", "2016|pw|a.example||", "2017|pw|b.example||" }, results.Select(Show));
    }

    [Theory]
    [InlineData("Login: 2016\nPassword: secret\nServer: pbx.example:5080", "2016|secret|pbx.example|5080")]
    [InlineData("2016\nsecret\nnot a host\n5070", "2016|secret|not a host|5070")]
    [InlineData("sip:2016:a:b:host.example:5080", "2016|a:b|host.example|5080")]
    [InlineData("2016:pw:5080", "2016|pw|5080|")]
    [InlineData("2016:pw@host.example", "2016|pw|host.example|")]
    [InlineData("2016", "2016|||")]
    public void GuessFillsWhatTheTextGives(string text, string expected)
    {
        var g = AccountParser.Guess(text);
        Assert.Equal(expected, $"{g.Username}|{g.Password}|{g.Server}|{g.Port}");
    }

    [Fact]
    public void ToAccountDropsDefaultsAndKeepsThePassword()
    {
        var settings = new AppSettings();
        var a = AccountParser.ToAccount(new ParsedAccount("2016", "pw", "pbx.example", 5060, SipTransport.Tls), settings);
        // 5060 matches the default in AppSettings, so Port is stored as null and EffectivePort
        // gives 5060 back. Tls is kept, and so is the password.
        Assert.Equal((null, SipTransport.Tls, "pw", 5060), (a.Port, a.Transport, a.Password, a.EffectivePort(settings)));
    }
}
