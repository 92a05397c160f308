/*
 * Connects Windows audio devices to the core. Microphone bytes are put back together into
 * fixed-size 16-bit mono frames and raised through MicFrame. Frames passed to Play are queued in a
 * buffer that a WaveOut drains. Play does nothing until Start has run. Stop closes both directions
 * and nulls the buffer, so later Play calls are dropped. Devices are looked up by name through
 * SoundDevices on each Start.
 */
using System;
using AlterPhone.Core.Audio;
using NAudio.Wave;

namespace AlterPhone.Platform;

/// <summary>
/// Реальное аудио: захват микрофона и воспроизведение собеседника через выбранные устройства Windows.
/// </summary>
public sealed class NAudioDevice : IAudioDevice, IDisposable
{
    // Формат ядра: mono, 16 кГц, 16 бит
    private static readonly WaveFormat Format = new(AudioFormatInfo.SampleRate, 16, 1);

    private readonly string _input, _output;
    private WaveIn _waveIn;
    private WaveOut _waveOut;
    private BufferedWaveProvider _playback;
    /// <summary>
    /// Holds samples across DataAvailable callbacks, so one frame can span two capture buffers;
    /// _pendingCount says how many are filled.
    /// </summary>
    private readonly short[] _pending = new short[AudioFormatInfo.FrameSamples];
    private int _pendingCount;

    public event Action<short[]> MicFrame;

    public NAudioDevice(string inputDevice, string outputDevice)
    {
        _input = inputDevice;
        _output = outputDevice;
    }

    public void Start()
    {
        // Once 600 ms of audio is queued, incoming samples are discarded instead of throwing.
        _playback = new BufferedWaveProvider(Format) { BufferDuration = TimeSpan.FromMilliseconds(600), DiscardOnBufferOverflow = true };
        _waveOut = new WaveOut
        {
            DeviceNumber = SoundDevices.OutputIndex(_output),
            DesiredLatency = 40 * 3, // NAudio 1.10: the latency is split over the buffers
            NumberOfBuffers = 3,
        };
        _waveOut.Init(_playback);
        _waveOut.Play();

        _waveIn = new WaveIn
        {
            DeviceNumber = SoundDevices.InputIndex(_input),
            WaveFormat = Format,
            BufferMilliseconds = 20,
            NumberOfBuffers = 4,
        };
        _waveIn.DataAvailable += OnData;
        _waveIn.StartRecording();
    }

    private void OnData(object sender, WaveInEventArgs e)
    {
        // Bytes come as little-endian pairs; the i + 1 bound skips an odd trailing byte.
        for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
        {
            _pending[_pendingCount++] = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8));
            if (_pendingCount == _pending.Length)
            {
                // A copy is raised because _pending is refilled straight away for the next frame.
                MicFrame?.Invoke((short[])_pending.Clone());
                _pendingCount = 0;
            }
        }
    }

    public void Play(short[] pcm)
    {
        // The field is read once into a local, so the null check and AddSamples use the same
        // buffer even if Stop nulls the field in between.
        var pb = _playback;
        if (pb == null) return;
        var bytes = new byte[pcm.Length * 2];
        System.Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
        pb.AddSamples(bytes, 0, bytes.Length);
    }

    public void ClearPlayback() => _playback?.ClearBuffer();

    public void Stop()
    {
        // Each stop is wrapped separately, so one that throws still lets the other device be
        // stopped and both be disposed.
        try { _waveIn?.StopRecording(); } catch { }
        try { _waveOut?.Stop(); } catch { }
        _waveIn?.Dispose();
        _waveOut?.Dispose();
        _waveIn = null;
        _waveOut = null;
        _playback = null;
    }

    public void Dispose() => Stop();
}
