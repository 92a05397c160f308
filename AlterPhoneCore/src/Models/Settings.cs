/*
 * Keeps every user setting in one AppSettings tree, grouped by area: accounts, network, audio,
 * codecs, recording and upload, interface, behavior, updates and contacts. The tree is stored as
 * indented JSON in settings.json under the data folder. Load reads that file, or falls back to
 * defaults when it is missing or unreadable, and Save writes it back through a temporary file.
 * FromJson always runs Normalize, which repairs the codec list, the default port and the active
 * account id, so Load, FromJson and Clone all return repaired settings.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlterPhone.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// ToJson and FromJson share these options, so files are written and read the same way.
    /// JsonStringEnumConverter stores enum values by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public List<Account> Accounts { get; set; } = [];
    public Guid? ActiveAccountId { get; set; }

    /// <summary>
    /// Not stored. Resolves to the account whose id matches ActiveAccountId, else the first enabled
    /// account, else the first account, and is null only when there are no accounts.
    /// </summary>
    [JsonIgnore]
    public Account? ActiveAccount =>
        Accounts.FirstOrDefault(a => a.Id == ActiveAccountId) ?? Accounts.FirstOrDefault(a => a.Enabled) ?? Accounts.FirstOrDefault();

    public NetworkSettings Network { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public List<CodecSetting> Codecs { get; set; } = CodecSetting.Defaults();
    public RecordingSettings Recording { get; set; } = new();
    public InterfaceSettings Interface { get; set; } = new();
    public BehaviorSettings Behavior { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    /// <summary>
    /// Keys are compared exactly with the default comparer. ContactName treats a blank saved name
    /// as no name.
    /// </summary>
    public Dictionary<string, string> Contacts { get; set; } = new();

    /// <summary>Saved name for a number, if any.</summary>
    public string? ContactName(string number) =>
        Contacts.TryGetValue(number, out var name) && !string.IsNullOrWhiteSpace(name) ? name : null;

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// A JSON literal null deserializes to null and is replaced by fresh defaults. Malformed JSON
    /// throws JsonException to the caller; Load catches it.
    /// </summary>
    public static AppSettings FromJson(string json)
    {
        var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        settings.Normalize();
        return settings;
    }

    /// <summary>
    /// Makes a deep copy by a JSON round trip, so ignored properties are rebuilt from the stored
    /// ones and the copy is also normalized.
    /// </summary>
    public AppSettings Clone() => FromJson(ToJson());

    /// <summary>
    /// Order matters. Missing default codecs are appended switched off, then names not in the
    /// defaults are removed, and only after that, if none is left enabled, all are turned on.
    /// Example: a saved list holding only a disabled G722 gains PCMA, PCMU, OPUS and G729, all
    /// disabled, and then all five are enabled. Saved codec order is kept.
    /// </summary>
    public void Normalize()
    {
        // Settings written by an older build may miss codecs it did not know yet.
        foreach (var codec in CodecSetting.Defaults())
        {
            if (Codecs.All(c => !string.Equals(c.Name, codec.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Codecs.Add(new CodecSetting(codec.Name, enabled: false));
            }
        }

        Codecs.RemoveAll(c => CodecSetting.Defaults().All(d => !string.Equals(d.Name, c.Name, StringComparison.OrdinalIgnoreCase)));
        if (Codecs.All(c => !c.Enabled))
        {
            Codecs.ForEach(c => c.Enabled = true);
        }

        if (Network.DefaultPort is <= 0 or > 65535)
        {
            Network.DefaultPort = 5060;
        }

        // An id that points to a removed account falls back to the first account's id, or to null
        // when there are no accounts. A null id is left alone, and ActiveAccount resolves it.
        if (ActiveAccountId is not null && Accounts.All(a => a.Id != ActiveAccountId))
        {
            ActiveAccountId = Accounts.FirstOrDefault()?.Id;
        }
    }

    public static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    /// <summary>
    /// Does not throw when reading or parsing fails. The unreadable file is copied to
    /// settings.json.broken, replacing any earlier copy, and defaults are returned. The original
    /// file stays in place until the next Save replaces it.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return FromJson(File.ReadAllText(FilePath));
            }
        }
        catch
        {
            // A corrupted file must not keep the phone from starting.
            try { File.Copy(FilePath, FilePath + ".broken", overwrite: true); } catch { }
        }

        var defaults = new AppSettings();
        defaults.Normalize();
        return defaults;
    }

    /// <summary>
    /// The full JSON goes to settings.json.tmp first and is then moved over settings.json, so a
    /// failure while writing leaves the old file intact. The data folder must already exist, and
    /// errors are not caught here.
    /// </summary>
    public void Save()
    {
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, ToJson());
        File.Move(temp, FilePath, overwrite: true);
    }
}

public sealed class NetworkSettings
{
    /// <summary>
    /// Used when an account leaves its port or transport unset. ToAccount stores null for values
    /// equal to these.
    /// </summary>
    public int DefaultPort { get; set; } = 5060;
    public SipTransport DefaultTransport { get; set; }
    public int LocalSipPort { get; set; }
    public int RegisterExpiry { get; set; } = 300;
    public int RtpPortStart { get; set; }
    public int RtpPortEnd { get; set; }

    /// <summary>Address to advertise in SIP/SDP instead of the detected local one — for servers behind NAT.</summary>
    public string PublicIp { get; set; } = "";

    /// <summary>Re-register when the network address changes (VPN up/down, Wi-Fi switch).</summary>
    public bool ReRegisterOnNetworkChange { get; set; } = true;

    public SrtpMode Srtp { get; set; }
    public bool SipLog { get; set; }
}

/// <summary>
/// Empty device names are the defaults. Nothing in this class clamps the volume ranges given below.
/// </summary>
public sealed class AudioSettings
{
    public string InputDevice { get; set; } = "";
    public string OutputDevice { get; set; } = "";
    public string RingDevice { get; set; } = "";

    /// <summary>0–150, software gain applied to the microphone.</summary>
    public int MicVolume { get; set; } = 100;

    /// <summary>0–150, software gain applied to the remote audio.</summary>
    public int SpeakerVolume { get; set; } = 100;

    /// <summary>0–100.</summary>
    public int RingVolume { get; set; } = 80;

    public bool NoiseGate { get; set; } = true;
    public bool CallWaitingBeep { get; set; } = true;
}

/// <summary>
/// When reading JSON, System.Text.Json uses the public parameterless constructor, because the class
/// has more than one.
/// </summary>
public sealed class CodecSetting
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;

    public CodecSetting()
    {
    }

    public CodecSetting(string name, bool enabled)
    {
        Name = name;
        Enabled = enabled;
    }

    /// <summary>Default codec order and which of them are on.</summary>
    public static List<CodecSetting> Defaults() =>
    [
        new("G722", true),
        new("PCMA", true),
        new("PCMU", true),
        new("OPUS", true),
        new("G729", false)
    ];

    /// <summary>
    /// Matches names case-insensitively and returns a Russian description for the codec list. An
    /// unknown name is returned unchanged.
    /// </summary>
    public static string Describe(string name) => name.ToUpperInvariant() switch
    {
        "OPUS" => "Opus — HD-голос, устойчив к потерям",
        "G722" => "G.722 — HD-голос 16 кГц",
        "PCMA" => "G.711 A-law — стандарт для Европы и РФ",
        "PCMU" => "G.711 µ-law — стандарт для США",
        "G729" => "G.729 — экономит трафик, качество ниже",
        _ => name
    };
}

public sealed class RecordingSettings
{
    public bool AutoRecord { get; set; }
    public bool RecordIncoming { get; set; } = true;
    public bool RecordOutgoing { get; set; } = true;
    public bool Stereo { get; set; }

    /// <summary>Empty means the per-user data folder.</summary>
    public string Folder { get; set; } = "";

    /// <summary>Tokens: {date} {time} {account} {direction} {number}.</summary>
    public string FileNameTemplate { get; set; } = "{date}_{time}_{account}_{direction}_{number}";

    /// <summary>
    /// Not stored and computed on each read. A blank or whitespace-only Folder resolves to a
    /// Recordings folder inside the data folder.
    /// </summary>
    [JsonIgnore]
    public string EffectiveFolder => string.IsNullOrWhiteSpace(Folder)
        ? Path.Combine(AppPaths.DataDir, "Recordings")
        : Folder;

    public UploadSettings Upload { get; set; } = new();
}

public sealed class UploadSettings
{
    public UploadType Type { get; set; }
    public string Url { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Username { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    public string Token { get; set; } = "";
    public bool FtpsExplicit { get; set; }
    /// <summary>
    /// Uses the placeholders {yyyy} {MM} {dd} {account} {direction}.
    /// </summary>
    public string RemoteDirectory { get; set; } = "/recordings/{yyyy}/{MM}/{dd}";
    public string PrivateKeyPath { get; set; } = "";
    public bool DeleteLocalAfterUpload { get; set; }

    /// <summary>
    /// Not stored in JSON. Each get runs Secrets.Unprotect on ProtectedPassword, and each set
    /// replaces ProtectedPassword with Secrets.Protect of the new value, so only the protected form
    /// is saved.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        get => Secrets.Unprotect(ProtectedPassword);
        set => ProtectedPassword = Secrets.Protect(value);
    }
}

public sealed class InterfaceSettings
{
    public ThemeMode Theme { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool MissedCallNotifications { get; set; } = true;
}

public sealed class BehaviorSettings
{
    /// <summary>Decline incoming calls while working.</summary>
    public bool DoNotDisturb { get; set; }

    public bool AutoAnswer { get; set; }
    public int AutoAnswerDelaySeconds { get; set; } = 3;

    /// <summary>Space toggles the microphone mute during a call.</summary>
    public bool SpaceTogglesMute { get; set; } = true;

    public bool GlobalHotkeys { get; set; } = true;

    /// <summary>Redial the last number when the dialpad is empty.</summary>
    public bool RedialOnEmptyCall { get; set; } = true;

    /// <summary>Prefix rewrites for odd provider dial plans, one "from=>to" per line.</summary>
    public List<string> NumberRewrites { get; set; } = [];
}

/// <summary>
/// Empty strings and a null LastCheck are the unset values.
/// </summary>
public sealed class UpdateSettings
{
    public bool AutoCheck { get; set; } = true;
    public DateTime? LastCheck { get; set; }
    public string InstallId { get; set; } = "";
    public string SkippedVersion { get; set; } = "";

    /// <summary>Used to announce "what's new" after an update.</summary>
    public string LastRunVersion { get; set; } = "";
}
