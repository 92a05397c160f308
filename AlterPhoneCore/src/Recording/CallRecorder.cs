/*
 * Writes a call to a 16-bit PCM WAV file. A header with zero sizes goes out first, WriteLocal
 * appends audio, and Dispose seeks back to rewrite the header with the real sizes. Remote audio
 * arrives separately through WriteRemote and waits in a bounded queue. Each local microphone
 * sample takes one queued remote sample, so the local stream sets the timing. One lock guards the
 * queue, the writer and the closed flag, so the two writers may run on different threads, and
 * after Dispose both become no-ops.
 */
using AlterPhone.Core.Audio;

namespace AlterPhone.Core.Recording;

/// <summary>
/// Записывает разговор в WAV 16 кГц 16 бит.
///
/// Моно — один микс голоса звонящего и собеседника.
/// Стерео — дорожки врозь: слева мой локальный микрофон, справа собеседник.
/// </summary>
public sealed class CallRecorder : IDisposable
{
    private const int MaxRemoteBacklog = AudioFormatInfo.SampleRate;   // не больше 1 с отсчётов собеседника в очереди

    private readonly FileStream _file;
    private readonly BinaryWriter _writer;
    private readonly bool _stereo;
    private readonly object _sync = new();
    /// <summary>
    /// Remote samples waiting to be paired with local ones, dropped oldest-first beyond
    /// MaxRemoteBacklog.
    /// </summary>
    private readonly Queue<short> _remote = new();

    private long _frames;   // записанных кадров на дорожку
    private bool _closed;

    public string Path { get; }
    public DateTime StartedAt { get; } = DateTime.Now;
    /// <summary>
    /// Frames are counted per channel, so mono and stereo give the same duration; at 16 kHz, 48000
    /// frames is 3 s.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds((double)_frames / AudioFormatInfo.SampleRate);

    public CallRecorder(string path, bool stereo)
    {
        Path = path;
        _stereo = stereo;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // FileMode.Create truncates an existing file, and FileShare.Read lets other readers open
        // it while recording continues.
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        _writer = new BinaryWriter(_file);
        WriteHeader(0); // размер неизвестен, допишем в конце
    }

    /// <summary>Принять отсчёты собеседника; они уйдут в запись вместе с моими.</summary>
    public void WriteRemote(short[] pcm)
    {
        lock (_sync)
        {
            if (_closed) return;
            // Trimming from the front keeps only the newest samples when the remote side delivers
            // a burst larger than the backlog.
            foreach (var sample in pcm) _remote.Enqueue(sample);
            while (_remote.Count > MaxRemoteBacklog) _remote.Dequeue();
        }
    }

    /// <summary>Записать очередную порцию моего микрофона.</summary>
    public void WriteLocal(short[] pcm)
    {
        lock (_sync)
        {
            if (_closed) return;
            foreach (var mine in pcm)
            {
                // When the remote queue is empty, the other side is written as silence, so the
                // file length always follows the local samples.
                short theirs = _remote.Count > 0 ? _remote.Dequeue() : (short)0;
                if (_stereo)
                {
                    _writer.Write(mine);    // левый — мой микрофон
                    _writer.Write(theirs);  // правый — собеседник
                }
                else
                {
                    // The sum is taken in int and then clamped, so 30000 + 10000 = 40000 is
                    // written as 32767 instead of wrapping to a negative value.
                    _writer.Write((short)Math.Clamp(mine + theirs, short.MinValue, short.MaxValue));
                }
            }
            _frames += pcm.Length;
        }
    }

    /// <summary>
    /// Lays out a fixed 44-byte RIFF/WAVE header, so Dispose can overwrite it in place, and both
    /// size fields are capped at int.MaxValue. For 16 kHz stereo, the byte rate is 16000 × 2 × 2 =
    /// 64000 and the block align is 4.
    /// </summary>
    private void WriteHeader(long dataBytes)
    {
        short channels = (short)(_stereo ? 2 : 1);
        int rate = AudioFormatInfo.SampleRate;
        _writer.Write("RIFF"u8.ToArray());
        _writer.Write((int)Math.Min(int.MaxValue, 36 + dataBytes));
        _writer.Write("WAVEfmt "u8.ToArray());
        _writer.Write(16);
        _writer.Write((short)1);                       // PCM
        _writer.Write(channels);
        _writer.Write(rate);
        _writer.Write(rate * channels * 2);
        _writer.Write((short)(channels * 2));         // блок
        _writer.Write((short)16);                      // бит на отсчёт
        _writer.Write("data"u8.ToArray());
        _writer.Write((int)Math.Min(int.MaxValue, dataBytes));
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_closed) return;
            _closed = true;
            // Bytes = frames × 2 bytes × channels, so one second of stereo at 16 kHz is 64000
            // bytes and gives a RIFF size of 64036.
            long dataBytes = _frames * 2L * (_stereo ? 2 : 1);
            // Pending audio is flushed before the position moves to 0 for the header rewrite.
            _writer.Flush();
            _file.Position = 0;
            WriteHeader(dataBytes);
            _writer.Flush();
            // Disposing the writer also closes the FileStream, because BinaryWriter closes its
            // stream by default.
            _writer.Dispose();
        }
    }

    /// <summary>
    /// Подстановка переменных в имени файла; недопустимые символы заменяются на '_'.
    /// </summary>
    public static string BuildFileName(string? template, DateTime startedAt,
        string account, string direction, string number)
    {
        // A blank template falls back to date, time, account, direction and number joined by
        // underscores.
        string name = string.IsNullOrWhiteSpace(template) ? "{date}_{time}_{account}_{direction}_{number}" : template;
        name = name
            .Replace("{date}", startedAt.ToString("yyyy-MM-dd"))
            .Replace("{time}", startedAt.ToString("HH-mm-ss"))
            .Replace("{account}", account)
            .Replace("{direction}", direction)
            .Replace("{number}", number);

        // Substitution happens first, so characters that come from the account or the number are
        // replaced too; for example, a number "100/2" becomes "100_2".
        foreach (var bad in System.IO.Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|', '/', '\\' }))
            name = name.Replace(bad, '_');

        return name + ".wav";
    }
}
