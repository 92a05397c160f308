namespace AlterPhone.Core.History;

/// <summary>Upload lifecycle of a call recording.</summary>
public enum RecordingStatus
{
    /// <summary>
    /// None is the zero value, so an unset status reads as None.
    /// </summary>
    None,
    Local,
    Queued,
    Uploading,
    Uploaded,
    Failed,
}
