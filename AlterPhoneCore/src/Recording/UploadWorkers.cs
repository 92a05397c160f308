/*
 * Four IRecordingUploader implementations send one recording and its metadata to a remote store,
 * and each also offers a connection test; all of them read a shared UploadSettings. HTTP posts a
 * single multipart form. WebDAV and SFTP create the target directory level by level before
 * writing, while FTP lets the library create it. Apart from HTTP, each UploadAsync expands
 * RemoteDirectory through UploaderFactory.ExpandDirectory, writes the audio first and the .json
 * metadata beside it, and returns the remote path. Failures surface as exceptions, which the queue
 * turns into retries.
 */
using System.Net.Http.Headers;
using System.Text;
using FluentFTP;
using Renci.SshNet;

namespace AlterPhone.Core.Recording;

/// <summary>HTTP(S): файл в multipart-поле «file», метаданные — «meta» (JSON).</summary>
public sealed class HttpUploader : IRecordingUploader
{
    private readonly Models.UploadSettings _settings;

    public HttpUploader(Models.UploadSettings settings) => _settings = settings;

    public async Task<string> UploadAsync(string localPath, RecordingMeta meta, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_settings.Url)) throw new InvalidOperationException("Не указан URL сервера");
        using var http = UploaderFactory.CreateHttpClient(_settings);
        using var form = new MultipartFormDataContent();
        // The using declarations keep the client, form and file stream open until the method
        // returns, after the request has been sent.
        using var stream = File.OpenRead(localPath);
        var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", Path.GetFileName(localPath));
        // Each metadata field is also sent as its own form field, alongside the full JSON in
        // "meta".
        form.Add(new StringContent(meta.CallId), "call_id");
        form.Add(new StringContent(meta.Account), "account");
        form.Add(new StringContent(meta.Direction), "direction");
        form.Add(new StringContent(meta.Number), "number");
        form.Add(new StringContent(meta.Name), "name");
        form.Add(new StringContent(meta.StartedAt.ToString("o")), "started_at");
        form.Add(new StringContent(meta.DurationSeconds.ToString()), "duration");
        form.Add(new StringContent(meta.Codec), "codec");
        form.Add(new StringContent(meta.ToJson(), Encoding.UTF8, "application/json"), "meta");

        using var response = await http.PostAsync(_settings.Url.Trim(), form, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Сервер ответил {(int)response.StatusCode} {response.ReasonPhrase}");
        // The reply body becomes the reported location only when it is short: an empty body, or a
        // 600-character one, falls back to the configured URL.
        return string.IsNullOrWhiteSpace(body) || body.Length > 500 ? _settings.Url : body.Trim();
    }

    public async Task<string> TestAsync(CancellationToken ct)
    {
        using var http = UploaderFactory.CreateHttpClient(_settings);
        // Only the status code is checked; the single "test" field carries no recording.
        using var form = new MultipartFormDataContent { { new StringContent("1"), "test" } };
        using var response = await http.PostAsync(_settings.Url.Trim(), form, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Сервер ответил {(int)response.StatusCode} {response.ReasonPhrase}");
        return $"Сервер доступен ({(int)response.StatusCode})";
    }
}

/// <summary>WebDAV: PUT файла + PUT .json метаданных; каталоги создаются через MKCOL.</summary>
public sealed class WebDavUploader : IRecordingUploader
{
    private readonly Models.UploadSettings _settings;

    public WebDavUploader(Models.UploadSettings settings) => _settings = settings;

    public async Task<string> UploadAsync(string localPath, RecordingMeta meta, CancellationToken ct)
    {
        using var http = UploaderFactory.CreateHttpClient(_settings);
        // Example: root ".../dav" and directory "calls/in" give MKCOL on .../dav/calls/ and then
        // on .../dav/calls/in/, and the file goes to .../dav/calls/in/name.wav.
        var root = _settings.Url.Trim().TrimEnd('/');
        var dir = UploaderFactory.ExpandDirectory(_settings.RemoteDirectory, meta).Trim('/');

        // создаём каждый сегмент пути отдельно (MKCOL не создаёт промежуточные каталоги)
        var cursor = root;
        // An empty directory skips the loop, and the file lands directly in the root.
        foreach (var segment in dir.Length == 0 ? Array.Empty<string>() : dir.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each segment is escaped on its own, so the slashes between segments stay path
            // separators.
            cursor += "/" + Uri.EscapeDataString(segment);
            using var mkcol = new HttpRequestMessage(new HttpMethod("MKCOL"), cursor + "/");
            using var response = await http.SendAsync(mkcol, ct);
            // 201 — создан, 405 — уже есть, 409 — нет родительского каталога и т.д.; 401/403 реальные ошибки
            if ((int)response.StatusCode is 401 or 403)
                throw new HttpRequestException($"WebDAV MKCOL запрещён ({(int)response.StatusCode})");
        }

        var remote = cursor + "/" + Uri.EscapeDataString(Path.GetFileName(localPath));
        using var fileStream = File.OpenRead(localPath);
        using var content = new StreamContent(fileStream);
        content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        using var put = await http.PutAsync(remote, content, ct);
        if (!put.IsSuccessStatusCode)
            throw new HttpRequestException($"Сервер ответил {(int)put.StatusCode} {put.ReasonPhrase}");

        using var metaContent = new StringContent(meta.ToJson(), Encoding.UTF8, "application/json");
        // The .json address comes from the escaped file URL with its extension replaced; the
        // status of this PUT is not checked.
        using var putJson = await http.PutAsync(Path.ChangeExtension(remote, ".json"), metaContent, ct);
        // отсутствие .json не фатально — файл звонка уже в хранилище
        return remote;
    }

    public async Task<string> TestAsync(CancellationToken ct)
    {
        using var http = UploaderFactory.CreateHttpClient(_settings);
        // пробуем записать и удалить тестовый файл
        var root = _settings.Url.Trim().TrimEnd('/');
        var probe = root + "/.alterphone-test.txt";
        // A failed PUT means there is no write access; the DELETE result is not checked, so a
        // leftover probe file does not fail the test.
        using var put = await http.PutAsync(probe, new StringContent("ok"), ct);
        if (!put.IsSuccessStatusCode)
            throw new HttpRequestException($"Запись запрещена: {(int)put.StatusCode} {put.ReasonPhrase}");
        using var del = await http.DeleteAsync(probe, ct);
        return "Запись в папку работает";
    }
}

/// <summary>FTP/FTPS через FluentFTP. Удалённые каталоги создаются по сегментам.</summary>
public sealed class FtpUploader : IRecordingUploader
{
    private readonly Models.UploadSettings _settings;

    public FtpUploader(Models.UploadSettings settings) => _settings = settings;

    private AsyncFtpClient CreateClient()
    {
        // A port of 0 or less falls back to 21, and explicit FTPS is the only encrypted mode this
        // code selects.
        var client = new AsyncFtpClient(_settings.Host.Trim(), _settings.Username, _settings.Password,
            _settings.Port > 0 ? _settings.Port : 21);
        client.Config.EncryptionMode = _settings.FtpsExplicit ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        client.Config.ValidateAnyCertificate = false;
        // The connect timeout is given in milliseconds, so this is 15 s.
        client.Config.ConnectTimeout = 15000;
        return client;
    }

    public async Task<string> UploadAsync(string localPath, RecordingMeta meta, CancellationToken ct)
    {
        var client = CreateClient();
        try
        {
            await client.Connect(ct);
            var dir = UploaderFactory.ExpandDirectory(_settings.RemoteDirectory, meta);
            // With an empty directory the path becomes "/name.wav", at the server root.
            var remote = dir + "/" + Path.GetFileName(localPath);
            // createRemoteDir lets FluentFTP build any missing directories, and an existing file
            // is overwritten, so a retried job replaces an earlier partial upload.
            var status = await client.UploadFile(localPath, remote, FtpRemoteExists.Overwrite, createRemoteDir: true, token: ct);
            if (status == FtpStatus.Failed) throw new IOException("FTP: не удалось загрузить файл");
            // The result of the metadata upload is not checked, so only the audio upload decides
            // success.
            await client.UploadBytes(Encoding.UTF8.GetBytes(meta.ToJson()), Path.ChangeExtension(remote, ".json"),
                FtpRemoteExists.Overwrite, createRemoteDir: true, token: ct);
            return remote;
        }
        finally
        {
            // Disposed in finally, so the connection is closed on failure and on cancellation too.
            await client.DisposeAsync();
        }
    }

    public async Task<string> TestAsync(CancellationToken ct)
    {
        var client = CreateClient();
        try
        {
            await client.Connect(ct);
            var wd = await client.GetWorkingDirectory(ct);
            return "Подключено, текущая папка " + wd;
        }
        finally
        {
            await client.DisposeAsync();
        }
    }
}

/// <summary>SFTP (SSH.NET). Удалённые каталоги создаются по сегментам; поддерживается пароль и ключ.</summary>
public sealed class SftpUploader : IRecordingUploader
{
    private readonly Models.UploadSettings _settings;

    public SftpUploader(Models.UploadSettings settings) => _settings = settings;

    private SftpClient CreateClient()
    {
        var port = _settings.Port > 0 ? _settings.Port : 22;
        var methods = new List<AuthenticationMethod>();
        // A key file and a password can both be set; each one that is non-blank adds its own
        // authentication method.
        if (!string.IsNullOrWhiteSpace(_settings.PrivateKeyPath))
            methods.Add(new PrivateKeyAuthenticationMethod(_settings.Username, new PrivateKeyFile(_settings.PrivateKeyPath)));
        if (!string.IsNullOrEmpty(_settings.Password))
            methods.Add(new PasswordAuthenticationMethod(_settings.Username, _settings.Password));
        var info = new ConnectionInfo(_settings.Host.Trim(), port, _settings.Username, methods.ToArray())
        { Timeout = TimeSpan.FromSeconds(15) };
        return new SftpClient(info);
    }

    public async Task<string> UploadAsync(string localPath, RecordingMeta meta, CancellationToken ct)
    {
        using var client = CreateClient();
        // Connect, not ConnectAsync: under Mono the latter's BeginConnect never reaches a DnsEndPoint.
        await Task.Run(client.Connect, ct);
        var dir = UploaderFactory.ExpandDirectory(_settings.RemoteDirectory, meta);
        var cursor = "";
        foreach (var segment in dir.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Missing directories are created one level at a time, each on the path the upload
            // takes: relative when the directory is.
            cursor += "/" + segment;
            // Example: "calls/in" checks "calls" and then "calls/in", while "/srv/calls" checks
            // "/srv" and then "/srv/calls".
            var level = dir.StartsWith('/') ? cursor : cursor.TrimStart('/');
            if (!client.Exists(level)) client.CreateDirectory(level);
        }
        // The cursor was built with a leading slash; for a relative directory that slash is
        // removed, so the file goes where the directories were made. An empty directory gives
        // "/name.wav".
        if (!dir.StartsWith('/')) cursor = cursor.TrimStart('/');
        var remote = cursor + "/" + Path.GetFileName(localPath);
        using (var stream = File.OpenRead(localPath))
        {
            // The token only stops the task from starting; it does not interrupt an upload already
            // running. The true argument overwrites an existing file.
            await Task.Run(() => client.UploadFile(stream, remote, true), ct);
        }
        using var metaStream = new MemoryStream(Encoding.UTF8.GetBytes(meta.ToJson()));
        // The metadata is sent synchronously after the audio and also overwrites any existing
        // file.
        client.UploadFile(metaStream, Path.ChangeExtension(remote, ".json"), true);
        // Reached only on success; on an exception the using declaration still disposes the
        // client.
        client.Disconnect();
        return remote;
    }

    public async Task<string> TestAsync(CancellationToken ct)
    {
        using var client = CreateClient();
        await Task.Run(client.Connect, ct);
        // Read right after connecting, before any directory change.
        var wd = client.WorkingDirectory;
        client.Disconnect();
        return "Подключено, домашняя папка " + wd;
    }
}
