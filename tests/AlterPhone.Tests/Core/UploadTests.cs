/*
 * Tests recording uploads. UploaderFactory turns UploadSettings into a WebDAV, FTP/FTPS, SFTP or
 * HTTP uploader. The file-server uploaders store the WAV and a JSON file of RecordingMeta beside
 * it, in a folder built from tokens. The HTTP uploader posts a multipart form and returns the
 * response body. UploadQueue saves its jobs to a JSON file, retries failures with growing delays
 * and reports each outcome through StatusChanged. The queue works in the background, so the tests
 * poll the saved file or the collected events until the expected state appears.
 */
using System.Net;
using System.Text.Json;
using AlterPhone.Core.History;
using AlterPhone.Core.Models;
using AlterPhone.Core.Recording;

namespace AlterPhone.Tests.Core;

/// <summary>
/// The WebDAV, FTP(S) and SFTP servers come from tests/servers/start-servers.sh (run it as root
/// first); the HTTP server is an HttpListener in the test.
/// </summary>
public class UploadTests
{
    /// <summary>
    /// Every server keeps its files under Base, so the tests read uploads straight from disk.
    /// </summary>
    private const string Base = "/srv/alterphone-test", User = "aptest", Pass = "aptest-pw";
    /// <summary>
    /// Account "a b" is expected to become the folder a_b.
    /// </summary>
    private static readonly RecordingMeta Meta = new("call-1", "a b", "in", "+7495", "Иван", new DateTime(2026, 3, 5, 9, 7, 1), 12, "PCMA");

    private static string NewWav(string dir)
    {
        var path = Path.Combine(dir, "call-" + Guid.NewGuid().ToString("N") + ".wav");
        // 3000 bytes of a repeating 0–255 pattern; the content is only compared, never read as
        // audio.
        File.WriteAllBytes(path, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
        return path;
    }

    private static UploadSettings Server(string kind, string password = Pass) => kind switch
    {
        "Http" => new UploadSettings { Type = UploadType.Http },
        "WebDav" => new UploadSettings { Type = UploadType.WebDav, Url = "http://127.0.0.1:18080/dav/", Username = User, Password = password },
        "Sftp" => new UploadSettings { Type = UploadType.Sftp, Host = "127.0.0.1", Port = 2222, Username = User, Password = password },
        _ => new UploadSettings { Type = UploadType.Ftp, Host = " 127.0.0.1 ", Port = 2121, Username = User, Password = password, FtpsExplicit = kind == "Ftps" },
    };

    [Theory]
    [InlineData("WebDav", "dav")]
    [InlineData("Ftp", "home")]
    [InlineData("Ftps", "home")]
    [InlineData("Sftp", "home")]
    // A relative folder lies under the folder the server starts in.
    [InlineData("Sftp", "home/recordings", "rec")]
    public async Task UploadsToLocalServer(string kind, string root, string dir = "/recordings")
    {
        var s = Server(kind);
        // Mixed "/" and "\" and a trailing separator: the expected path shows all of them become
        // "/", {account} becomes a_b and the date tokens take the call start, giving
        // /recordings/a_b/2026-03/05/.
        s.RemoteDirectory = dir + @"/{account}/{yyyy}-{MM}\{dd}\";
        var local = NewWav(TestEnv.NewDir());

        var remote = await UploaderFactory.Create(s)!.UploadAsync(local, Meta, CancellationToken.None);

        var rel = dir + "/a_b/2026-03/05/" + Path.GetFileName(local);
        Assert.EndsWith(rel, remote);
        // root maps the remote path onto the disk: WebDAV lands under dav, FTP and SFTP under
        // home; the relative "rec" ends up in home/recordings/rec because SFTP starts in
        // /recordings.
        var onDisk = Base + "/" + root + "/" + rel.TrimStart('/');
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(onDisk));
        // The metadata file has the WAV's name with .json and carries the call id.
        Assert.Contains("\"CallId\":\"call-1\"", File.ReadAllText(Path.ChangeExtension(onDisk, ".json")));
        File.Delete(onDisk);
        File.Delete(Path.ChangeExtension(onDisk, ".json"));
    }

    [Theory]
    [InlineData("Http", "Сервер доступен (200)")]
    [InlineData("WebDav", "Запись в папку работает")]
    [InlineData("Ftp", "Подключено, текущая папка /")]
    [InlineData("Ftps", "Подключено, текущая папка /")]
    [InlineData("Sftp", "Подключено, домашняя папка /recordings")]
    public async Task ConnectionTestReachesServer(string kind, string expected)
    {
        using var http = new LocalHttp(ctx => LocalHttp.Reply(ctx, 200, ""));
        var s = Server(kind);
        if (kind == "Http") s.Url = http.Url;
        Assert.Equal(expected, await UploaderFactory.Create(s)!.TestAsync(CancellationToken.None));
        // The write check must leave no probe file behind.
        if (kind == "WebDav") Assert.False(File.Exists(Base + "/dav/.alterphone-test.txt"));
    }

    [Fact]
    public async Task WebDavRefusedFolderIsAnError()
    {
        // A wrong password shows up at the folder-creation step as an HttpRequestException with
        // the status.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() =>
            UploaderFactory.Create(Server("WebDav", "wrong"))!.UploadAsync(NewWav(TestEnv.NewDir()), Meta, CancellationToken.None));
        Assert.Equal("WebDAV MKCOL запрещён (401)", e.Message);
    }

    [Fact]
    public async Task HttpUploaderPostsTheFormAndReturnsTheBody()
    {
        string request = "", auth = "";
        using var http = new LocalHttp(async ctx =>
        {
            auth = ctx.Request.Headers["Authorization"];
            request = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            await LocalHttp.Reply(ctx, 201, " id-42\n");
        });
        // The token is trimmed and sent as a Bearer header, not as credentials from Username.
        var s = new UploadSettings { Type = UploadType.Http, Url = http.Url, Token = " tok ", Username = "ignored" };
        var local = NewWav(TestEnv.NewDir());

        // The response body is trimmed and returned as the remote reference.
        Assert.Equal("id-42", await UploaderFactory.Create(s)!.UploadAsync(local, Meta, CancellationToken.None));
        Assert.Equal("Bearer tok", auth);
        // Form parts: the file as audio/wav, call_id, started_at in round-trip ISO form, and meta
        // as JSON.
        foreach (var part in new[] { "name=file; filename=" + Path.GetFileName(local), "audio/wav", "name=call_id", "call-1", "name=started_at", "2026-03-05T09:07:01.0000000", "name=meta", "\"Codec\":\"PCMA\"" })
            Assert.Contains(part, request);
    }

    [Theory]
    [InlineData(503, "busy", "!Сервер ответил 503 Service Unavailable")]
    [InlineData(200, "", "url")]
    [InlineData(200, "long", "url")]
    public async Task HttpUploaderResultRules(int status, string body, string expected)
    {
        using var http = new LocalHttp(ctx => LocalHttp.Reply(ctx, status, body == "long" ? new string('x', 501) : body));
        var s = new UploadSettings { Url = http.Url };
        var upload = new HttpUploader(s).UploadAsync(NewWav(TestEnv.NewDir()), Meta, CancellationToken.None);
        if (expected.StartsWith("!"))
            Assert.Equal(expected.Substring(1), (await Assert.ThrowsAsync<HttpRequestException>(() => upload)).Message);
        else
            Assert.Equal(http.Url, await upload);
    }

    /// <summary>
    /// Polls every 50 ms, up to 300 times (about 15 s), and ignores IO and JSON errors from reading
    /// a file the queue may be writing.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 300; i++, await Task.Delay(50))
            try { if (probe() is { } hit) return hit; } catch (IOException) { } catch (JsonException) { }
        throw new TimeoutException();
    }

    /// <summary>
    /// Takes the first event with the wanted status and removes it, so a later wait needs a new
    /// event; the lock matches the handlers that add from the queue's thread.
    /// </summary>
    private static Task<string> Next(List<(RecordingStatus, string)> seen, RecordingStatus wanted) => Until(() =>
    {
        lock (seen) return seen.Where(e => e.Item1 == wanted).Select(e => e.Item2).FirstOrDefault() is { } text && seen.Remove((wanted, text)) ? text : null;
    });

    private static List<UploadJob> Saved(string file) => JsonSerializer.Deserialize<List<UploadJob>>(File.ReadAllText(file))!;

    [Fact]
    public async Task QueueRetriesAfterAFailureThenUploadsAndDeletesTheLocalFile()
    {
        var calls = 0;
        // The first request gets 500 and every later one succeeds.
        using var http = new LocalHttp(ctx => ++calls == 1 ? LocalHttp.Reply(ctx, 500, "") : LocalHttp.Reply(ctx, 200, "saved"));
        var dir = TestEnv.NewDir();
        var file = Path.Combine(dir, "upload-queue.json");
        var settings = new UploadSettings { Type = UploadType.Http, Url = http.Url, DeleteLocalAfterUpload = true };
        var seen = new List<(RecordingStatus, string)>();
        using var queue = new UploadQueue(() => settings, file);
        queue.StatusChanged += (id, st, text) => { lock (seen) seen.Add((st, text)); };
        var local = NewWav(dir);

        queue.Enqueue(local, Meta);
        Assert.Equal("Сервер ответил 500 Internal Server Error", await Next(seen, RecordingStatus.Failed));
        var job = Saved(file).Single();
        Assert.Equal((1, "call-1"), (job.Attempts, job.Meta.CallId));
        // After one failure the job is saved with Attempts 1 and due again in about 30 s.
        Assert.InRange((job.NextAttemptAt - DateTime.Now).TotalSeconds, 25, 30);

        // Skips the 30-second wait.
        queue.RetryNow();
        Assert.Equal("saved", await Next(seen, RecordingStatus.Uploaded));
        Assert.Equal(0, queue.Pending);
        // Success removes the job from the file and, with DeleteLocalAfterUpload, deletes the WAV.
        Assert.Empty(Saved(file));
        Assert.False(File.Exists(local));
    }

    [Theory]
    [InlineData(2, 120)]
    [InlineData(9, 3600)]
    public async Task QueueBacksOffByAttempt(int attemptsBefore, int delaySeconds)
    {
        using var http = new LocalHttp(ctx => LocalHttp.Reply(ctx, 500, ""));
        var dir = TestEnv.NewDir();
        var file = Path.Combine(dir, "upload-queue.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new List<UploadJob>
            { new() { LocalPath = NewWav(dir), Meta = Meta, Attempts = attemptsBefore, NextAttemptAt = DateTime.Now.AddDays(-1) } }));
        using var queue = new UploadQueue(() => new UploadSettings { Type = UploadType.Http, Url = http.Url }, file);

        var job = await Until(() => Saved(file).SingleOrDefault(j => j.Attempts == attemptsBefore + 1));
        // The 5-second margin covers the time the failed attempt took.
        Assert.InRange((job.NextAttemptAt - DateTime.Now).TotalSeconds, delaySeconds - 5, delaySeconds);
    }

    [Theory]
    [InlineData(UploadType.None, true, "Сервер для записей не настроен", 1)]
    [InlineData(UploadType.Http, false, "Файл записи не найден", 0)]
    public async Task QueueCannotSend(UploadType type, bool fileExists, string error, int pending)
    {
        var dir = TestEnv.NewDir();
        var local = NewWav(dir);
        if (!fileExists) File.Delete(local);
        var seen = new List<(RecordingStatus, string)>();
        using var queue = new UploadQueue(() => new UploadSettings { Type = type }, Path.Combine(dir, "q.json"));
        queue.StatusChanged += (id, st, text) => { lock (seen) seen.Add((st, text)); };
        queue.Enqueue(local, Meta);
        Assert.Equal(error, await Next(seen, RecordingStatus.Failed));
        Assert.Equal(pending, queue.Pending);
    }
}
