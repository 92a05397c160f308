/*
 * Picks an uploader for the configured upload type and supplies shared helpers: a server folder
 * path built from a template, and an HttpClient carrying the configured credentials.
 */
using System.Net.Http.Headers;
using AlterPhone.Core.Models;

namespace AlterPhone.Core.Recording;

public static class UploaderFactory
{
    /// <summary>
    /// Any other UploadType value yields null, so callers have to handle having no uploader.
    /// </summary>
    public static IRecordingUploader? Create(UploadSettings s) => s.Type switch
    {
        UploadType.Http => new HttpUploader(s),
        UploadType.WebDav => new WebDavUploader(s),
        UploadType.Ftp => new FtpUploader(s),
        UploadType.Sftp => new SftpUploader(s),
        _ => null
    };

    /// <summary>
    /// Папка на сервере по шаблону из настроек.
    /// </summary>
    public static string ExpandDirectory(string template, RecordingMeta meta)
    {
        // A null template gives an empty path, and backslashes become '/' with trailing slashes
        // cut. So "{account}\{direction}\" with account "a b" and direction "in" gives "a_b/in",
        // because only the account is sanitized.
        return (template ?? "")
            .Replace("{yyyy}", meta.StartedAt.ToString("yyyy"))
            .Replace("{MM}", meta.StartedAt.ToString("MM"))
            .Replace("{dd}", meta.StartedAt.ToString("dd"))
            .Replace("{account}", Sanitize(meta.Account))
            .Replace("{direction}", meta.Direction)
            .Replace('\\', '/')
            .TrimEnd('/');
    }

    private static string Sanitize(string s) =>
        new string(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '@' or '_' ? c : '_').ToArray());

    internal static HttpClient CreateHttpClient(UploadSettings s)
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // A token takes precedence. Basic credentials (UTF-8 "user:password" in Base64) are sent
        // only when Token is blank and Username is set; with neither, no Authorization header is
        // added.
        if (!string.IsNullOrWhiteSpace(s.Token))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", s.Token.Trim());
        else if (!string.IsNullOrWhiteSpace(s.Username))
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s.Username + ":" + s.Password)));
        }
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AlterPhone/1.0");
        return client;
    }
}
