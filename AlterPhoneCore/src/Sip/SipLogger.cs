/*
 * Appends the SIP traffic of attached transports, plus free-form notes, to a daily log file while
 * logging is enabled.
 */
using SIPSorcery.SIP;

namespace AlterPhone.Core.Sip;

/// <summary>Пишет все обмены SIP-сообщениями в файл для отладки.</summary>
public static class SipLogger
{
    private static readonly object Sync = new();

    /// <summary>Писать ли обмены в журнал. Включается в настройках.</summary>
    public static bool Enabled { get; set; }

    /// <summary>
    /// Подключает запись всех обменов на транспорте.
    /// </summary>
    public static void Attach(SIPTransport transport, string accountTitle)
    {
        // Outgoing messages are marked "→" and incoming ones "←". Enabled is checked per message,
        // so turning logging on later also covers transports attached earlier.
        transport.SIPRequestOutTraceEvent += (l, r, req) => Write(accountTitle, "→", l, r, req.ToString());
        transport.SIPResponseOutTraceEvent += (l, r, resp) => Write(accountTitle, "→", l, r, resp.ToString());
        transport.SIPRequestInTraceEvent += (l, r, req) => Write(accountTitle, "←", l, r, req.ToString());
        transport.SIPResponseInTraceEvent += (l, r, resp) => Write(accountTitle, "←", l, r, resp.ToString());
    }

    /// <summary>Записать служебное событие не привязанное к пакету.</summary>
    public static void Note(string accountTitle, string message) => Write(accountTitle, "•", null, null, message);

    private static void Write(string account, string dir, SIPEndPoint? local, SIPEndPoint? remote, string message)
    {
        if (!Enabled) return;
        try
        {
            // The lock serializes appends from concurrent transport threads in this process, and
            // I/O errors are swallowed so logging never disturbs SIP handling. The file name uses
            // the current date, so each day starts a new file.
            lock (Sync)
            {
                File.AppendAllText(
                    Path.Combine(AppPaths.LogsDir, $"sip-{DateTime.Now:yyyy-MM-dd}.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] [{account}] {dir} {local} {remote}\r\n{message}\r\n\r\n");
            }
        }
        catch { }
    }
}
