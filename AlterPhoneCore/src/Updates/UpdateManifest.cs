using System.Text.Json.Serialization;

namespace AlterPhone.Core.Updates;

/// <summary>The update server's latest.json: which version is offered and where its installer lies.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public bool Mandatory { get; set; }

    /// <summary>The installer's absolute address, set by <see cref="UpdateService.ParseManifest"/>.</summary>
    [JsonIgnore]
    public Uri? InstallerUri { get; set; }

    [JsonIgnore]
    public Version ParsedVersion => UpdateService.ParseVersion(Version) ?? new Version(0, 0, 0);
}

/// <summary>What a check found: the running version and the update on offer, if any.</summary>
public sealed record UpdateCheckResult(Version Current, UpdateManifest? Available)
{
    public bool HasUpdate => Available is not null;
}
