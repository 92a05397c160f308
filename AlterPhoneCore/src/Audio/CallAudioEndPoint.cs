using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AlterPhone.Core.Recording;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace AlterPhone.Core.Audio;

/// <summary>
/// Per-call media endpoint attached to a SIPSorcery VoIPMediaSession.
/// <para>
/// It is the <i>source</i> of the microphone toward the remote party and the
/// <i>sink</i> of remote audio toward the call recorder. Speaker playback is
/// decoupled from the call: remote PCM is handed to the
/// <see cref="AudioHub"/>, which mixes tones and routes it to the current
/// output device.
/// </para>
/// The codec set follows the enabled codecs in the settings' order (PCMA/PCMU fallback).
/// </summary>
public sealed class CallAudioEndPoint : IAudioSource, IAudioSink
{
    private readonly AudioHub _hub;
    private readonly AudioEncoder _encoder = new(false, true);
    private List<AudioFormat> _formats;

    private AudioFormat _sourceFormat = AudioFormat.Empty;
    private AudioFormat _sinkFormat = AudioFormat.Empty;
    private readonly object _encodeLock = new();
    private readonly object _decodeLock = new();
    private bool _sourcePaused;
    private bool _closed;

    public CallRecorder? Recorder { get; set; }

    public CallAudioEndPoint(AudioHub hub, IReadOnlyList<string> codecOrder)
    {
        _hub = hub;
        // Names map to encoder formats in preference order, case-insensitively. Unknown names drop
        // out.
        _formats = codecOrder
            .Select(name => _encoder.SupportedFormats
                .FirstOrDefault(f => string.Equals(f.FormatName, name, StringComparison.OrdinalIgnoreCase)))
            .Where(f => !f.IsEmpty())
            .ToList();
        // Fallback when the order is empty or nothing matched.
        if (_formats.Count == 0)
            _formats = _encoder.SupportedFormats.Where(f => f.FormatName is "PCMA" or "PCMU").ToList();
    }

    /// <summary>Codec names this build can actually negotiate (settings UI).</summary>
    public static IReadOnlyList<string> AvailableCodecs() =>
        new AudioEncoder(false, true)
            .SupportedFormats.Select(f => f.FormatName).ToList();

    /// <summary>
    /// Microphone path. Pacing is driven by the audio device, not by a loop here.
    /// </summary>
    public void PushMicFrame(short[] pcm16k)
    {
        // Frames are dropped while closed or paused, and before a source format has been
        // negotiated.
        if (_closed || _sourcePaused) return;
        var format = _sourceFormat;
        if (format.IsEmpty()) return;

        // The recorder gets the 16 kHz frame after hub gain, mute and gate, before resampling.
        Recorder?.WriteLocal(pcm16k);
        var toSend = format.ClockRate == AudioFormatInfo.SampleRate
            ? pcm16k
            : PcmResampler.Resample(pcm16k, AudioFormatInfo.SampleRate, format.ClockRate);

        byte[] encoded;
        // An encode failure drops this frame instead of throwing into the device callback.
        try
        {
            lock (_encodeLock) encoded = _encoder.EncodeAudio(toSend, format);
        }
        catch { return; }

        // Duration is in RTP clock units. Example: 320 samples at ClockRate 16000 with
        // RtpClockRate 8000 gives 160.
        var duration = (uint)((long)toSend.Length * format.RtpClockRate / format.ClockRate);
        FramesSent++;
        OnAudioSourceEncodedSample?.Invoke(duration, encoded);
    }

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;
    public event SourceErrorDelegate? OnAudioSinkError;

    /// <summary>
    /// Remote path. SIPSorcery parses RTP and hands the encoded frame here
    /// together with its negotiated format.
    /// </summary>
    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        // Frames with no format are ignored.
        if (_closed || frame.AudioFormat.IsEmpty()) return;
        Decode(frame.EncodedAudio, frame.AudioFormat);
    }

    [Obsolete("Use GotEncodedMediaFrame instead.")]
    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
        // This path relies on SetAudioSinkFormat; nothing is decoded until that has run.
        if (_closed || _sinkFormat.IsEmpty()) return;
        Decode(payload, _sinkFormat);
    }

    public long FramesReceived { get; private set; }
    public long FramesSent { get; private set; }

    /// <summary>Negotiated codec name (e.g. "PCMU", or "" before negotiation).</summary>
    public string Codec => _sourceFormat.IsEmpty() ? "" : _sourceFormat.FormatName;

    private void Decode(byte[] payload, AudioFormat format)
    {
        short[] pcm;
        try
        {
            lock (_decodeLock) pcm = _encoder.DecodeAudio(payload, format);
        }
        catch { return; }

        // Everything downstream of the call runs at 16 kHz.
        if (format.ClockRate != AudioFormatInfo.SampleRate)
            pcm = PcmResampler.Resample(pcm, format.ClockRate, AudioFormatInfo.SampleRate);
        // Counts only frames that decoded successfully.
        FramesReceived++;

        Recorder?.WriteRemote(pcm);
        // The recorder receives remote audio even when the hub drops it, for example during a tone
        // or when this endpoint is not active.
        _hub.PlayRemote(this, pcm);
    }

    public List<AudioFormat> GetAudioSourceFormats() => _formats;
    /// <summary>
    /// Source and sink share one list, so RestrictFormats narrows both directions.
    /// </summary>
    public List<AudioFormat> GetAudioSinkFormats() => _formats;
    public void SetAudioSourceFormat(AudioFormat audioFormat) => _sourceFormat = audioFormat;
    public void SetAudioSinkFormat(AudioFormat audioFormat) => _sinkFormat = audioFormat;

    /// <summary>
    /// Restricts negotiation to the formats accepted by <paramref name="filter"/>.
    /// </summary>
    public void RestrictFormats(Func<AudioFormat, bool> filter)
        => _formats = _formats.Where(filter).ToList();
    /// <summary>
    /// Deliberately empty: microphone audio arrives through PushMicFrame.
    /// </summary>
    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) { }

    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample != null;

    public bool IsAudioSourcePaused() => _sourcePaused;

    /// <summary>
    /// Pause only stops sending. StartAudio also clears it.
    /// </summary>
    public Task PauseAudio() { _sourcePaused = true; return Task.CompletedTask; }
    public Task ResumeAudio() { _sourcePaused = false; return Task.CompletedTask; }
    public Task StartAudio() { _sourcePaused = false; return Task.CompletedTask; }
    /// <summary>
    /// Closing sets one flag shared by source and sink, and nothing clears it again.
    /// </summary>
    public Task CloseAudio() { _closed = true; return Task.CompletedTask; }

    public Task PauseAudioSink() => Task.CompletedTask;
    public Task ResumeAudioSink() => Task.CompletedTask;
    public Task StartAudioSink() => Task.CompletedTask;
    public Task CloseAudioSink() { _closed = true; return Task.CompletedTask; }

    public MediaEndPoints ToMediaEndPoints() => new()
    {
        AudioSource = this,
        AudioSink = this
    };
}

/// <summary>
/// Local call-terminal tones rendered at the internal 16 kHz rate. Patterns are
/// (durationMs, freq1, freq2); generation continues across cycle boundaries
/// so the on/off edges stay continuous.
/// </summary>
public sealed class ToneGenerator
{
    private readonly (int ms, double f1, double f2)[] _pattern;
    private readonly double _amplitude;

    /// <summary>
    /// Amplitude is a fraction of full scale: 0.18 × 32767 ≈ 5898.
    /// </summary>
    public ToneGenerator((int ms, double f1, double f2)[] pattern, double amplitude = 0.18)
    {
        _pattern = pattern;
        _amplitude = amplitude;
    }

    public static ToneGenerator For(ToneKind kind) => kind switch
    {
        // Ringback: 425 Hz, 1 s on / 4 s off.
        ToneKind.Ringback => new([(1000, 425, 0), (4000, 0, 0)]),
        // Call waiting: short double beep per cadence.
        ToneKind.CallWaiting => new([(180, 440, 0), (120, 0, 0), (180, 440, 0), (3500, 0, 0)], 0.12),
        // Busy: 425 Hz, 0.35 s on / 0.35 s off.
        ToneKind.Busy => new([(350, 425, 0), (350, 0, 0)]),
        _ => new([(1000, 0, 0)])
    };

    private int _segment;
    private int _segmentPos;
    private long _phase;

    public short[] Read(int samples)
    {
        var output = new short[samples];
        for (var i = 0; i < samples; i++)
        {
            // The pattern must be non-empty; every segment is read in turn.
            var (ms, f1, f2) = _pattern[_segment];
            // Example: a 350 ms segment is 5600 samples.
            var segmentSamples = ms * AudioFormatInfo.SampleRate / 1000;

            double s = 0;
            if (f1 > 0 || f2 > 0)
            {
                // Phase keeps counting across segments and calls, so the sine does not restart at
                // segment edges.
                var t = _phase / (double)AudioFormatInfo.SampleRate;
                if (f1 > 0) s += Math.Sin(2 * Math.PI * f1 * t);
                if (f2 > 0) s += Math.Sin(2 * Math.PI * f2 * t);
                // An 80-sample (5 ms) linear ramp at both ends avoids clicks. Example: a 180 ms
                // beep (2880 samples) is at full level from sample 80 to 2800.
                var ramp = Math.Min(1, Math.Min(_segmentPos, segmentSamples - _segmentPos) / 80.0);
                s *= ramp;
            }
            output[i] = (short)(s * _amplitude * short.MaxValue);
            _phase++;

            if (++_segmentPos >= segmentSamples)
            {
                _segmentPos = 0;
                // The pattern wraps to its first segment.
                _segment = (_segment + 1) % _pattern.Length;
            }
        }
        return output;
    }

    /// <summary>One full cycle of the pattern.</summary>
    public short[] RenderCycle()
    {
        // Reads from the current position, so this is one aligned cycle only on a fresh generator.
        // Ringback: 5000 ms is 80000 samples.
        var total = _pattern.Sum(p => p.ms) * AudioFormatInfo.SampleRate / 1000;
        return Read(total);
    }
}
