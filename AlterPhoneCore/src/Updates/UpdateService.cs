/*
 * Checks a JSON update manifest for a newer installer and downloads it. CheckAsync fetches the
 * manifest, and ParseManifest validates its version, URL and SHA-256 and resolves the installer
 * URL against the manifest address. An update is offered only when its version is newer than the
 * current one and the user has not skipped it, though a mandatory update ignores the skip.
 * DownloadAsync needs a manifest that went through ParseManifest, because that is what sets
 * InstallerUri. It streams the installer to a .part file, checks the size and hash, and then
 * renames the file. Every request carries version and optional install-id headers.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace AlterPhone.Core.Updates;

public sealed class UpdateService
{
    /// <summary>The manifest address; the ALTERPHONE_UPDATE_URL environment variable points it elsewhere.</summary>
    public static string ManifestUrl =>
        Environment.GetEnvironmentVariable("ALTERPHONE_UPDATE_URL") is { Length: > 0 } url ? url : "https://updates.example/latest.json";

    private readonly HttpClient _http;

    /// <param name="http">Свой клиент; null — клиент по умолчанию.</param>
    public UpdateService(HttpClient? http = null) => _http = http ?? CreateClient();

    /// <summary>
    /// Анонимный id установки. Шлётся заголовком X-AlterPhone-Install.
    /// </summary>
    public string? InstallId { get; set; }

    public static Version CurrentVersion
    {
        get
        {
            // Falls back to 1.0.0 when there is no entry assembly or version; Build is -1 for a
            // two-part version, so it is clamped to 0.
            var v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    public static string DownloadDir => Path.Combine(Path.GetTempPath(), "AlterPhone-Update");

    private static HttpClient CreateClient()
    {
        // The User-Agent and OS headers are only added to the default client; a client passed in
        // gets only the per-request headers from Tag.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AlterPhone/" + CurrentVersion.ToString(3));
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-AlterPhone-OS",
            $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}".Trim());
        return client;
    }

    /// <summary>«v1.2.15», «1.2», «1.2.15-rc1» → Version; null если это не версия.</summary>
    public static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim().TrimStart('v', 'V');
        var cut = t.IndexOfAny(['-', '+', ' ']);       // хвост «-rc1» / «+meta»
        if (cut >= 0) t = t[..cut];
        var parts = t.Split('.');
        if (parts.Length is < 1 or > 4) return null;
        var nums = new int[3];
        for (var i = 0; i < Math.Min(parts.Length, 3); i++)
        {
            // NumberStyles.None rejects signs, inner spaces and thousands separators, so "-1.2" is
            // not a version.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out nums[i])) return null;
        }
        return new Version(nums[0], nums[1], nums[2]);
    }

    public static UpdateManifest ParseManifest(string json, Uri manifestUri)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var m = JsonSerializer.Deserialize<UpdateManifest>(json, options)
            ?? throw new InvalidDataException("Пустой манифест обновления");
        if (ParseVersion(m.Version) is null)
            throw new InvalidDataException($"Неверная версия в манифесте: «{m.Version}»");
        if (string.IsNullOrWhiteSpace(m.Url))
            throw new InvalidDataException("В манифесте нет ссылки на установщик (url)");
        // Lowercased so it can be compared directly with the Convert.ToHexStringLower output in
        // DownloadAsync.
        m.Sha256 = m.Sha256.Trim().ToLowerInvariant();
        if (m.Sha256.Length != 64 || !m.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("В манифесте нет контрольной суммы sha256 установщика");
        if (!Uri.TryCreate(manifestUri, m.Url.Trim(), out var installer) || installer.Scheme is not ("http" or "https"))
            throw new InvalidDataException($"Неверная ссылка на установщик: {m.Url}");
        // DownloadAsync refuses a manifest without this value, so a manifest must go through
        // ParseManifest before it can be downloaded.
        m.InstallerUri = installer;
        return m;
    }

    /// <summary>Проверка обновления по встроенному адресу манифеста.</summary>
    public Task<UpdateCheckResult> CheckAsync(Version current, string? skippedVersion, CancellationToken ct)
        => CheckAsync(ManifestUrl, current, skippedVersion, ct);

    private void Tag(HttpRequestMessage request)
    {
        // The install id header is sent only when an id has been set; the version header is always
        // sent.
        if (!string.IsNullOrEmpty(InstallId))
            request.Headers.TryAddWithoutValidation("X-AlterPhone-Install", InstallId);
        request.Headers.TryAddWithoutValidation("X-AlterPhone-Version", CurrentVersion.ToString(3));
    }

    internal async Task<UpdateCheckResult> CheckAsync(string manifestUrl, Version current, string? skippedVersion, CancellationToken ct)
    {
        if (!Uri.TryCreate(manifestUrl.Trim(), UriKind.Absolute, out var manifestUri) || manifestUri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("Адрес сервера обновлений не задан или неверен");

        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
        // No-cache asks caches along the way not to return a stale manifest.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        Tag(request);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Сервер обновлений ответил {(int)response.StatusCode} {response.ReasonPhrase}");
        var m = ParseManifest(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), manifestUri);
        var offered = m.ParsedVersion;

        // A null manifest in the result means there is nothing to install.
        if (offered <= current) return new UpdateCheckResult(current, null);
        if (!m.Mandatory)
        {
            // A null or unparsable skipped version gives null, which never equals the offered
            // version; "v1.3" does match an offered 1.3.0.
            var skipped = ParseVersion(skippedVersion);
            if (skipped == offered) return new UpdateCheckResult(current, null);
        }
        return new UpdateCheckResult(current, m);
    }

    /// <summary>Скачивает установщик в каталог обновлений и сверяет контрольную сумму. Возвращает путь.</summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        var uri = manifest.InstallerUri ?? throw new InvalidOperationException("Манифест не проверен");
        Directory.CreateDirectory(DownloadDir);
        // The file name comes from the URL path only when it ends in .exe; otherwise it is built
        // from the version, e.g. AlterPhone-Setup-1.3.0.exe.
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            fileName = $"AlterPhone-Setup-{manifest.ParsedVersion.ToString(3)}.exe";
        var target = Path.Combine(DownloadDir, fileName);
        // The download is written under a .part name so the target name only appears once size and
        // hash have been checked.
        var partial = target + ".part";

        using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
        {
            Tag(request);
            // ResponseHeadersRead lets the body be streamed in 64 KB chunks instead of being
            // buffered whole.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Не удалось скачать обновление: {(int)response.StatusCode} {response.ReasonPhrase}");
            // The total for progress reports comes from Content-Length, or from the manifest size
            // when the server sends no length.
            var total = response.Content.Headers.ContentLength ?? manifest.Size;
            using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    progress?.Report((done, total));
                }
            }
        }

        // Any failed check, or a failure while hashing or moving the file, deletes the partial
        // file and rethrows the error.
        try
        {
            var info = new FileInfo(partial);
            // The size is checked only when the manifest gives a positive size; the hash is always
            // checked.
            if (manifest.Size > 0 && info.Length != manifest.Size)
                throw new InvalidDataException($"Размер файла не совпал: {info.Length} вместо {manifest.Size} байт");
            string hash;
            using (var file = File.OpenRead(partial))
                hash = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
            if (hash != manifest.Sha256)
                throw new InvalidDataException("Контрольная сумма не совпала — файл повреждён или подменён");
            // A verified file replaces any earlier installer with the same name.
            File.Move(partial, target, overwrite: true);
            return target;
        }
        catch
        {
            TryDelete(partial);
            throw;
        }
    }

    /// <summary>Чистит каталог скачанных установщиков.</summary>
    public static void CleanupDownloads()
    {
        try
        {
            // Errors while listing or deleting files are swallowed, so cleanup never throws.
            if (!Directory.Exists(DownloadDir)) return;
            foreach (var f in Directory.EnumerateFiles(DownloadDir))
                TryDelete(f);
        }
        catch { }
    }

    private static void TryDelete(string path)
    {
        // A file that is locked or already gone is simply left as it is.
        try { File.Delete(path); } catch { }
    }
}
