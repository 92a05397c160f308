/*
 * Tests AppSettings storage in the test data folder. Save writes JSON with the password not in
 * clear text, and Load restores it. A missing file gives defaults and is not created. A file that
 * does not deserialize is copied to ".broken" and replaced by defaults. FromJson normalizes
 * codecs, ports and an active account id that matches no account.
 */
using AlterPhone.Core;
using AlterPhone.Core.Models;

namespace AlterPhone.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void SaveAndLoadRoundTripInTheDataFolder()
    {
        Assert.StartsWith(TestEnv.Root, AppSettings.FilePath);
        var s = new AppSettings();
        var acc = new Account { Username = "2016", Server = "pbx.example", Password = "secret", Transport = SipTransport.Tls };
        s.Accounts.Add(acc);
        s.ActiveAccountId = acc.Id;
        s.Behavior.NumberRewrites.Add("8=>+7");
        s.Save();

        // "secret" never appears in the file yet comes back from Load, so Save stores it in a
        // transformed form and Load reverses it.
        Assert.DoesNotContain("secret", File.ReadAllText(AppSettings.FilePath));
        var back = AppSettings.Load();
        Assert.Equal(("2016", "secret", SipTransport.Tls, "8=>+7"),
            (back.ActiveAccount!.Username, back.ActiveAccount.Password, back.ActiveAccount.Transport, back.Behavior.NumberRewrites.Single()));
        File.Delete(AppSettings.FilePath);
    }

    [Fact]
    public void BrokenFileFallsBackToDefaultsAndIsKept()
    {
        Assert.Empty(AppSettings.Load().Accounts);
        Assert.False(File.Exists(AppSettings.FilePath)); // a missing file is not written by Load

        // One unknown enum name makes the whole file unreadable, so even DefaultPort falls back to
        // 5060.
        File.WriteAllText(AppSettings.FilePath, "{ \"Network\": { \"DefaultTransport\": \"Carrier pigeon\" } }");
        var s = AppSettings.Load();
        Assert.Equal(5060, s.Network.DefaultPort);
        Assert.Empty(s.Accounts);
        Assert.Contains("Carrier pigeon", File.ReadAllText(AppSettings.FilePath + ".broken"));
        File.Delete(AppSettings.FilePath);
        File.Delete(AppSettings.FilePath + ".broken");
    }

    [Fact]
    public void NormalizeMendsOldAndOddFiles()
    {
        // Port 70000 is out of range and reset to 5060; the active id names no account and is
        // cleared; "pcmu" keeps its casing.
        var s = AppSettings.FromJson("""
            { "Codecs": [ { "Name": "pcmu", "Enabled": false }, { "Name": "SPEEX", "Enabled": true } ],
              "Network": { "DefaultPort": 70000 }, "ActiveAccountId": "00000000-0000-0000-0000-000000000001" }
            """);
        // Unknown SPEEX is dropped, missing codecs come disabled, then all-off turns everything on.
        Assert.Equal(new[] { "pcmu", "G722", "PCMA", "OPUS", "G729" }, s.Codecs.Select(c => c.Name));
        Assert.All(s.Codecs, c => Assert.True(c.Enabled));
        Assert.Equal(5060, s.Network.DefaultPort);
        Assert.Null(s.ActiveAccountId);
        // A JSON null gives default settings, not null.
        Assert.NotNull(AppSettings.FromJson("null"));
    }
}
