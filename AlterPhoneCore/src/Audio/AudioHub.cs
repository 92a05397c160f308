using System;
using System.Diagnostics;
using System.Threading;

namespace AlterPhone.Core.Audio;

/// <summary>
/// Central audio routing.
/// <para>
/// One <see cref="IAudioDevice"/> shared by all calls + one <see cref="CallAudioEndPoint"/> per call.
/// The device opens on the first Acquire (a call or the settings mic test) and closes
/// when the last user releases it.
/// </para>
/// </summary>
public sealed class AudioHub : IDisposable
{
    private readonly object _sync = new();
    private Func<IAudioDevice>? _factory;
    private IAudioDevice? _device;
    /// <summary>
    /// Count of outstanding Acquire calls from calls and the mic test. The device closes only when
    /// this drops back to zero.
    /// </summary>
    private int _users;

    /// <summary>Endpoint whose media reaches the remote party and the recorder.</summary>
    private CallAudioEndPoint? _active;
    private ToneGenerator? _tone;
    private System.Threading.Timer? _toneTimer;
    private long _toneSamplesSent;
    private readonly Stopwatch _toneClock = new();

    public bool Muted { get; set; }
    public float MicGain { get; set; } = 1f;
    public float SpeakerGain { get; set; } = 1f;
    public bool NoiseGate { get; set; } = true;

    /// <summary>Last capture/playback error; surfaced in settings instead of crashing.</summary>
    public string? DeviceError { get; private set; }

    /// <summary>
    /// Reading a level also decays it (see Decay), so the meter falls when no frames arrive.
    /// </summary>
    public float MicLevel => Decay(ref _micPeak, _lastMicTicks);
    public float SpeakerLevel => Decay(ref _speakerPeak, _lastSpeakerTicks);
    private float _micPeak, _speakerPeak;
    private long _lastMicTicks, _lastSpeakerTicks;

    public CallAudioEndPoint? Active
    {
        get => _active;
        set
        {
            lock (_sync)
            {
                // Reassigning the same endpoint is a no-op. A real switch drops buffered playback
                // so the previous call's audio is not heard after the switch.
                if (ReferenceEquals(_active, value)) return;
                _active = value;
                _device?.ClearPlayback();
            }
        }
    }

    /// <summary>Injects the device backend (provided by the App layer).</summary>
    public void SetDeviceFactory(Func<IAudioDevice> factory)
    {
        lock (_sync)
        {
            _factory = factory;
            // The new factory applies at once only if a device is open. Otherwise it is used on
            // the next Acquire.
            if (_device != null) ReopenLocked();
        }
    }

    /// <summary>Re-creates the device with current factory/per-endpoint settings.</summary>
    public void Reopen()
    {
        lock (_sync)
        {
            if (_device != null) ReopenLocked();
        }
    }

    /// <summary>A call or the mic test: make sure the device is open.</summary>
    public void Acquire()
    {
        lock (_sync)
        {
            _users++;
            // If the device failed to open, _device stays null, so every later Acquire tries
            // again.
            if (_device == null) ReopenLocked();
        }
    }

    /// <summary>Last user gone: release the device (and the mic).</summary>
    public void Release()
    {
        lock (_sync)
        {
            // An unmatched Release cannot drive the count negative. It still closes the device
            // when the count is zero.
            if (_users > 0) _users--;
            if (_users == 0) CloseLocked();
        }
    }

    private void ReopenLocked()
    {
        // The old device is unsubscribed, stopped and disposed before its replacement is created,
        // so two devices never raise MicFrame at once.
        CloseLocked();
        if (_factory == null) return;
        try
        {
            _device = _factory();
            _device.MicFrame += OnMicFrame;
            _device.Start();
            DeviceError = null;
        }
        catch (Exception e)
        {
            // Open failures are kept for display rather than thrown. The hub then runs with no
            // device: mic frames stop and playback is dropped.
            DeviceError = e.Message;
            CloseLocked();
        }
    }

    private void CloseLocked()
    {
        if (_device == null) return;
        try
        {
            _device.MicFrame -= OnMicFrame;
            _device.Stop();
            _device.Dispose();
        }
        catch { /* best effort */ }
        _device = null;
    }

    private void OnMicFrame(short[] frame)
    {
        // Gain is applied in place and clamped to the 16-bit range before metering. The mic meter
        // therefore shows post-gain level and still moves while muted.
        var gain = MicGain;
        var peak = 0;
        long sumSq = 0;
        for (var i = 0; i < frame.Length; i++)
        {
            var v = (int)(frame[i] * gain);
            v = Math.Clamp(v, short.MinValue, short.MaxValue);
            frame[i] = (short)v;
            var a = Math.Abs(v);
            if (a > peak) peak = a;
            sumSq += (long)v * v;
        }
        UpdatePeak(ref _micPeak, ref _lastMicTicks, peak);

        if (Muted)
        {
            Array.Clear(frame, 0, frame.Length);
        }
        else if (NoiseGate && frame.Length > 0)
        {
            var rms = Math.Sqrt(sumSq / (double)frame.Length);
            // RMS 180 is about -45 dBFS. Quieter frames are divided by 4 (about -12 dB) rather
            // than silenced.
            if (rms < 180)
                for (var i = 0; i < frame.Length; i++) frame[i] = (short)(frame[i] / 4);
        }

        _active?.PushMicFrame(frame);
    }

    /// <summary>Called by a call endpoint when remote audio decodes to PCM.</summary>
    internal void PlayRemote(CallAudioEndPoint source, short[] pcm16k)
    {
        // Remote audio is dropped while a local tone plays, and for any endpoint other than the
        // active one.
        if (!ReferenceEquals(source, _active) || _tone != null) return;
        if (_waitingBeep is { } waitingBeep)
        {
            // The beep is read at the frame's length so indices line up. The sum is clamped to 16
            // bits.
            var beep = waitingBeep.Read(pcm16k.Length);
            for (var i = 0; i < pcm16k.Length; i++)
                pcm16k[i] = (short)Math.Clamp(pcm16k[i] + beep[i], short.MinValue, short.MaxValue);
        }
        PlayScaled(pcm16k);
    }

    private ToneGenerator? _waitingBeep;

    /// <summary>
    /// Soft add-on beep mixed over the active call while a second incoming call
    /// waits (call waiting is allowed to overlap: the far party may still be
    /// talking). Only the local mix - it is a call-terminal cue, so it is never
    /// sent over the wire.
    /// </summary>
    public bool CallWaitingBeep
    {
        get => _waitingBeep != null;
        set => _waitingBeep = value
            ? _waitingBeep ?? ToneGenerator.For(ToneKind.CallWaiting)
            : null;
    }

    private void PlayScaled(short[] pcm16k)
    {
        var gain = SpeakerGain;
        var peak = 0;
        // Scaled samples go into a fresh array, leaving the input buffer unscaled.
        var outFrame = new short[pcm16k.Length];
        for (var i = 0; i < pcm16k.Length; i++)
        {
            var v = Math.Clamp((int)(pcm16k[i] * gain), short.MinValue, short.MaxValue);
            outFrame[i] = (short)v;
            var a = Math.Abs(v);
            if (a > peak) peak = a;
        }
        UpdatePeak(ref _speakerPeak, ref _lastSpeakerTicks, peak);
        _device?.Play(outFrame);
    }

    /// <summary>Local call-terminal tone, paced against a wall clock.</summary>
    public void PlayTone(ToneKind kind)
    {
        lock (_sync)
        {
            StopToneLocked();
            // None only stops the current tone.
            if (kind == ToneKind.None) return;
            _tone = ToneGenerator.For(kind);
            _toneSamplesSent = 0;
            _toneClock.Restart();
            _device?.ClearPlayback();
            // Fires every 10 ms starting now. PumpTone decides how many frames to send from the
            // clock, not from the tick count.
            _toneTimer = new System.Threading.Timer(_ => PumpTone(), null, 0, 10);
        }
    }

    public void StopTone()
    {
        lock (_sync) StopToneLocked();
    }

    private void StopToneLocked()
    {
        _toneTimer?.Dispose();
        _toneTimer = null;
        // Playback is cleared only when a tone was playing, so StopTone with no tone leaves remote
        // audio untouched.
        if (_tone != null) _device?.ClearPlayback();
        _tone = null;
    }

    private void PumpTone()
    {
        lock (_sync)
        {
            if (_tone == null) return;
            // Target is samples due by wall clock plus three frames of lead. Example: after 100
            // ms, 1600 + 960 = 2560 samples, i.e. 8 frames. Whole frames can overshoot by under
            // 320.
            var target = _toneClock.ElapsedMilliseconds * AudioFormatInfo.SampleRate / 1000
                         + AudioFormatInfo.FrameSamples * 3;
            while (_toneSamplesSent < target)
            {
                PlayScaled(_tone.Read(AudioFormatInfo.FrameSamples));
                _toneSamplesSent += AudioFormatInfo.FrameSamples;
            }
        }
    }

    private static void UpdatePeak(ref float peak, ref long ticks, int value)
    {
        // dBFS-based meter, 0..1 over a 60 dB range.
        var current = value <= 0 ? 0f : (float)Math.Clamp((20 * Math.Log10(value / 32768.0) + 60) / 60.0, 0, 1);
        // Without a louder frame, the held peak falls 15% per frame.
        peak = Math.Max(current, peak * 0.85f);
        ticks = Environment.TickCount;
    }

    private static float Decay(ref float peak, long lastTicks)
    {
        // Decay is applied per read once 150 ms pass without frames, so its speed depends on how
        // often the level is polled.
        if (Environment.TickCount - lastTicks > 150) peak *= 0.6f;
        return peak;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            StopToneLocked();
            CloseLocked();
            // The count is reset, so a later Acquire starts from one.
            _users = 0;
        }
    }
}
