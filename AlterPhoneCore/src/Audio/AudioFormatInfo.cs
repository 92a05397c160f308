namespace AlterPhone.Core.Audio;

/// <summary>Internal PCM format shared by the device, tones and call endpoints.</summary>
public static class AudioFormatInfo
{
    public const int SampleRate = 16000;
    public const int FrameMs = 20;
    /// <summary>
    /// Must equal SampleRate × FrameMs / 1000: 16000 × 20 / 1000 = 320.
    /// </summary>
    public const int FrameSamples = 320;
}
