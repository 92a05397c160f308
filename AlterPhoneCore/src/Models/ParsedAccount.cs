namespace AlterPhone.Core.Models;

/// <summary>Результат разбора одной строки из пакетного списка.</summary>
public sealed record ParsedAccount(
    string Username,
    string Password,
    string Server,
    int? Port,
    SipTransport? Transport);

/// <summary>
/// Ok depends only on Account being non-null; Error is not checked.
/// </summary>
public sealed record ParseResult(string Line, ParsedAccount? Account, string Error)
{
    public bool Ok => Account != null;
}
