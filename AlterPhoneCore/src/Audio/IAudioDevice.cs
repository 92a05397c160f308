using System;

namespace AlterPhone.Core.Audio;

/// <summary>
/// Abstraction over the audio backend; implementations live in the App layer.
/// Frames are 320 samples of 16 kHz PCM; the device owns pacing.
/// </summary>
public interface IAudioDevice : IDisposable
{
    /// <summary>Captured microphone frame (320 samples @16k mono).</summary>
    event Action<short[]> MicFrame;

    /// <summary>
    /// AudioHub subscribes to MicFrame before Start and unsubscribes before Stop and Dispose.
    /// </summary>
    void Start();
    void Stop();

    /// <summary>Queues remote audio for playback.</summary>
    void Play(short[] pcm);

    /// <summary>Drops any buffered remote/tone audio (call end, tone stop).</summary>
    void ClearPlayback();
}
