/*
 * Tests UpdateService against a local HTTP server that serves a manifest and a 200 000-byte
 * installer. CheckAsync reads the manifest from ALTERPHONE_UPDATE_URL or a given address and
 * offers only a newer, unskipped version. ParseManifest checks the version, the installer link and
 * the SHA-256. ParseVersion reads tag-like strings. DownloadAsync saves the installer into
 * DownloadDir through a ".part" file and checks its size and hash. Any failure leaves no file
 * behind.
 */
using System.Security.Cryptography;
using AlterPhone.Core.Updates;

namespace AlterPhone.Tests.Core;

public class UpdateTests
{
    /// <summary>
    /// Byte i is the low byte of 7·i, so the content is fixed and its hash is computed once.
    /// </summary>
    private static readonly byte[] Installer = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    private static readonly string Hash = BitConverter.ToString(SHA256.Create().ComputeHash(Installer)).Replace("-", "");

    private static string Manifest(string version, bool mandatory = false, string url = "setup.exe", string? sha = null, long size = 0) =>
        $$"""{ "version": "{{version}}", "url": "{{url}}", "sha256": " {{sha ?? Hash}} ", "size": {{size}}, "mandatory": {{(mandatory ? "true" : "false")}} }""";

    /// <summary>
    /// Routes by path: latest.json returns the manifest, any path containing "missing" gives 404,
    /// and everything else streams the installer.
    /// </summary>
    private static LocalHttp Server(string manifest) => new(ctx => ctx.Request.Url.AbsolutePath.EndsWith("latest.json")
        ? LocalHttp.Reply(ctx, 200, manifest)
        : ctx.Request.Url.AbsolutePath.Contains("missing")
            ? LocalHttp.Reply(ctx, 404, "")
            : ctx.Response.OutputStream.WriteAsync(Installer, 0, Installer.Length));

    [Theory]
    [InlineData("1.3.0", false, "", true)]
    [InlineData("v1.2", true, "", false)]
    [InlineData("1.3.0-rc1", false, "v1.3", false)]
    [InlineData("1.3", true, "1.3.0", true)]
    public async Task CheckOffersOnlyNewerUnskippedVersions(string offered, bool mandatory, string skipped, bool expected)
    {
        using var http = Server(Manifest(offered, mandatory));
        // Cleared in finally so the variable does not leak into other tests.
        Environment.SetEnvironmentVariable("ALTERPHONE_UPDATE_URL", http.Url + "updates/latest.json");
        try
        {
            var result = await new UpdateService().CheckAsync(new Version(1, 2, 0), skipped, CancellationToken.None);
            Assert.Equal(expected, result.HasUpdate);
            Assert.Equal(new Version(1, 2, 0), result.Current);
            // The relative url "setup.exe" resolves against the manifest's address.
            if (expected) Assert.Equal(http.Url + "updates/setup.exe", result.Available!.InstallerUri!.ToString());
        }
        finally { Environment.SetEnvironmentVariable("ALTERPHONE_UPDATE_URL", null); }
    }

    [Theory]
    [InlineData("ftp://127.0.0.1/latest.json", "Адрес сервера обновлений не задан или неверен")]
    [InlineData("missing.txt", "Сервер обновлений ответил 404 Not Found")]
    public async Task CheckFailsOnBadAddressOrAnswer(string url, string error)
    {
        using var http = Server("");
        // An ftp address is refused before any request; a bad answer reports the status code and
        // reason phrase.
        var e = await Assert.ThrowsAnyAsync<Exception>(() => new UpdateService().CheckAsync(url.StartsWith("ftp") ? url : http.Url + url, new Version(1, 0, 0), null, CancellationToken.None));
        Assert.Equal(error, e.Message);
    }

    [Theory]
    [InlineData("null", "Пустой манифест обновления")]
    [InlineData("{ \"version\": \"1.x\", \"url\": \"a.exe\" }", "Неверная версия в манифесте: «1.x»")]
    [InlineData("{ \"version\": \"1.3\", \"url\": \" \" }", "В манифесте нет ссылки на установщик (url)")]
    [InlineData("{ \"version\": \"1.3\", \"url\": \"a.exe\", \"sha256\": \"abc\" }", "В манифесте нет контрольной суммы sha256 установщика")]
    [InlineData("ftp", "Неверная ссылка на установщик: ftp://host/a.exe")]
    public void ManifestIsRefused(string json, string error)
    {
        if (json == "ftp") json = Manifest("1.3", url: "ftp://host/a.exe");
        Assert.Equal(error, Assert.Throws<InvalidDataException>(() => UpdateService.ParseManifest(json, new Uri("https://updates.example/latest.json"))).Message);
    }

    [Theory]
    [InlineData("v1.2.15", "1.2.15")]
    [InlineData("1.2", "1.2.0")]
    [InlineData("1.2.15-rc1", "1.2.15")]
    [InlineData("1.2.3.4", "1.2.3")]
    [InlineData("1.2.3.4.5", null)]
    [InlineData("1.-2", null)]
    [InlineData(" ", null)]
    public void ParseVersionReadsTags(string text, string? expected) => Assert.Equal(expected, UpdateService.ParseVersion(text)?.ToString());

    [Fact]
    public async Task DownloadChecksTheHashAndKeepsTheInstaller()
    {
        var name = "setup-" + Guid.NewGuid().ToString("N") + ".exe";
        using var http = Server("");
        // An upper-case hash and an exact size are both accepted.
        var m = UpdateService.ParseManifest(Manifest("1.3", url: name, sha: Hash.ToUpperInvariant(), size: Installer.Length), new Uri(http.Url + "latest.json"));
        long done = 0;

        var path = await new UpdateService().DownloadAsync(m, new SyncProgress(p => done = p.Done), CancellationToken.None);

        // The file is named after the url in the manifest; the random name keeps it apart from
        // other files in DownloadDir.
        Assert.Equal(Path.Combine(UpdateService.DownloadDir, name), path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
        // The last report equals the full length.
        Assert.Equal(Installer.Length, done);
        File.Delete(path);
    }

    [Theory]
    [InlineData("hash", "Контрольная сумма не совпала — файл повреждён или подменён")]
    [InlineData("size", "Размер файла не совпал: 200000 вместо 5 байт")]
    [InlineData("404", "Не удалось скачать обновление: 404 Not Found")]
    [InlineData("unchecked", "Манифест не проверен")]
    public async Task DownloadIsRefused(string fault, string error)
    {
        using var http = Server("");
        var m = UpdateService.ParseManifest(Manifest("9.9", url: fault == "404" ? "missing.bin" : "a.bin",
            sha: fault == "hash" ? new string('0', 64) : null, size: fault == "size" ? 5 : 0), new Uri(http.Url + "latest.json"));
        // A manifest built directly, not through ParseManifest, counts as unchecked, and
        // DownloadAsync refuses it.
        if (fault == "unchecked") m = new UpdateManifest { Version = m.Version, Url = m.Url, Sha256 = m.Sha256 };
        var target = Path.Combine(UpdateService.DownloadDir, "AlterPhone-Setup-9.9.0.exe");

        var e = await Assert.ThrowsAnyAsync<Exception>(() => new UpdateService().DownloadAsync(m, null, CancellationToken.None));

        Assert.Equal(error, e.Message);
        // A refused download leaves neither the installer nor its ".part" file.
        Assert.False(File.Exists(target) || File.Exists(target + ".part"));
    }

    /// <summary>
    /// Calls the callback inline, unlike Progress&lt;T&gt;, which posts to the captured context, so
    /// done is final when DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<(long Done, long Total)> report) : IProgress<(long Done, long Total)>
    {
        public void Report((long Done, long Total) value) => report(value);
    }
}
