using System.Threading;
using System.Threading.Tasks;

namespace AlterPhone.Core.Recording;

/// <summary>
/// Uploads a finished call recording to the remote destination described
/// by the upload settings.
/// </summary>
public interface IRecordingUploader
{
    /// <summary>Uploads the file; returns the remote URL/path that was written.</summary>
    Task<string> UploadAsync(string localPath, RecordingMeta meta, CancellationToken ct);

    /// <summary>Tests the upload destination.</summary>
    Task<string> TestAsync(CancellationToken ct);
}
