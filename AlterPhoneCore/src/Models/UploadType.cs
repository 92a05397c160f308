/*
 * Lists upload protocol choices, with None as the zero default.
 */
namespace AlterPhone.Core.Models;

public enum UploadType
{
    None,
    Http,
    WebDav,
    Ftp,
    Sftp,
}
