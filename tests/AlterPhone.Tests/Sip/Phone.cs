using System.Diagnostics;
using AlterPhone.Core.Audio;
using AlterPhone.Core.Models;
using AlterPhone.Core.Sip;

namespace AlterPhone.Tests.Sip;

/// <summary>
/// Kamailio on 127.0.0.1 (tests/sip/start-kamailio.sh: UDP/TCP 5060, TLS 5061, accounts 101..105
/// with passwords pass101..pass105), started unless it already runs and stopped again if this
/// process started it. Also points the data folder (XDG_CONFIG_HOME) at a temp dir.
/// Tests that talk SIP join <c>[Collection(SipCollection.Name)]</c>, so they run one at a time.
/// </summary>
public sealed class KamailioFixture : IDisposable
{
    private const string State = "/tmp/alterphone-kamailio";
    private readonly string? _startedPid;
    public string DataDir { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alterphone-sip-" + Guid.NewGuid().ToString("N"))).FullName;

    public KamailioFixture()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataDir);
        bool running = File.Exists(State + "/kamailio.pid") && Directory.Exists("/proc/" + File.ReadAllText(State + "/kamailio.pid").Trim());
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "tests/sip/start-kamailio.sh"))) dir = Path.GetDirectoryName(dir)!;
        using var p = Process.Start(new ProcessStartInfo("/bin/sh", Path.Combine(dir, "tests/sip/start-kamailio.sh")) { UseShellExecute = false })!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("kamailio did not start");
        if (!running) _startedPid = File.ReadAllText(State + "/kamailio.pid").Trim();
    }

    public void Dispose()
    {
        if (_startedPid is not null) Process.Start("kill", _startedPid)!.WaitForExit();   // SIGTERM: kamailio stops its children
        try { Directory.Delete(DataDir, true); } catch { }
    }
}

[CollectionDefinition(Name)]
public sealed class SipCollection : ICollectionFixture<KamailioFixture>
{
    public const string Name = "sip";
}

/// <summary>
/// One softphone joined as the app joins it: AppSettings with one account (user@127.0.0.1,
/// password "pass"+user) → new CallManager → Audio.SetDeviceFactory(a <see cref="ToneDevice"/>)
/// → ApplySettingsAsync. <c>setup</c> edits the settings before they are applied.
/// </summary>
public sealed class Phone : IAsyncDisposable
{
    public CallManager Manager { get; } = new();
    public ToneDevice Device { get; } = new();
    public AppSettings Settings { get; } = new();
    public Account Account => Settings.Accounts[0];
    public SipAccountClient Client => Manager.Clients[0];
    /// <summary>Calls that IncomingCall announced, with its "another call exists" flag.</summary>
    public List<(Call Call, bool Waiting)> Incoming { get; } = [];
    /// <summary>Calls that CallFinished reported (also DND/busy ones never listed in Calls).</summary>
    public List<Call> Finished { get; } = [];

    public static async Task<Phone> StartAsync(string user, SipTransport transport = SipTransport.Udp, Action<AppSettings>? setup = null)
    {
        var phone = new Phone();
        var s = phone.Settings;
        s.Network.DefaultTransport = transport;
        s.Network.DefaultPort = transport == SipTransport.Tls ? 5061 : 5060;
        s.Accounts.Add(new Account { Username = user, Server = "127.0.0.1", Password = "pass" + user });
        setup?.Invoke(s);
        phone.Manager.IncomingCall += (c, waiting) => { lock (phone.Incoming) phone.Incoming.Add((c, waiting)); };
        phone.Manager.CallFinished += c => { lock (phone.Finished) phone.Finished.Add(c); };
        phone.Manager.Audio.SetDeviceFactory(() => phone.Device);
        await phone.Manager.ApplySettingsAsync(s);
        return phone;
    }

    public Task Registered() => Until(() => Client.State == RegistrationState.Registered, 10000, "registered");

    /// <summary>The next call announced by IncomingCall.</summary>
    public async Task<Call> NextIncoming(int count = 1)
    {
        await Until(() => { lock (Incoming) return Incoming.Count >= count; }, 10000, "incoming call");
        lock (Incoming) return Incoming[count - 1].Call;
    }

    /// <summary>Calls <paramref name="callee"/> and answers there: gives both connected legs.</summary>
    public async Task<(Call Out, Call In)> CallAsync(Phone callee)
    {
        int seen;
        lock (callee.Incoming) seen = callee.Incoming.Count;
        var dial = Manager.DialAsync(Account.Id, callee.Account.Username);
        var incoming = await callee.NextIncoming(seen + 1);
        await callee.Manager.AnswerAsync(incoming);
        return ((await dial)!, incoming);
    }

    /// <summary>Polls <paramref name="condition"/> until true or fails the test after the timeout.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 10000, string what = "condition")
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) Assert.Fail("Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync() => await Manager.DisposeAsync();
}

/// <summary>
/// Audio device for tests: every 20 ms raises MicFrame with 320 samples of a 1 kHz tone (16 kHz)
/// and keeps all that Play got. Reusable after Stop (the hub reopens it per call).
/// </summary>
public sealed class ToneDevice : IAudioDevice
{
    private Timer? _timer;
    private long _n;
    private readonly List<short> _played = [];

    public event Action<short[]>? MicFrame;

    public void Start() => _timer = new Timer(_ =>
    {
        var frame = new short[320];
        for (int i = 0; i < frame.Length; i++, _n++) frame[i] = (short)(8000 * Math.Sin(2 * Math.PI * 1000 * _n / 16000.0));
        MicFrame?.Invoke(frame);
    }, null, 0, 20);

    public void Stop() => _timer?.Dispose();
    public void Play(short[] pcm) { lock (_played) _played.AddRange(pcm); }
    public void ClearPlayback() { }
    public void Dispose() => Stop();

    /// <summary>Share of the last 0.5 s of played audio's power at <paramref name="hz"/> (Goertzel), 0..1.</summary>
    public double ToneShare(double hz)
    {
        short[] x;
        lock (_played) x = _played.Skip(Math.Max(0, _played.Count - 8000)).ToArray();
        if (x.Length < 8000) return 0;
        double k = 2 * Math.Cos(2 * Math.PI * hz / 16000), s1 = 0, s2 = 0, total = 0;
        foreach (var v in x) { var s0 = v + k * s1 - s2; s2 = s1; s1 = s0; total += (double)v * v; }
        var power = s1 * s1 + s2 * s2 - k * s1 * s2;
        return total == 0 ? 0 : 2 * power / (x.Length * total);
    }
}
