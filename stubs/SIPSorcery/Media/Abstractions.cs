// Stand-in for SIPSorcery's media abstractions (SIPSorceryMedia.Abstractions), written from its callers.
namespace SIPSorceryMedia.Abstractions;

public enum AudioSamplingRatesEnum { Rate8KHz = 8000, Rate16KHz = 16000, Rate48kHz = 48000 }

public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
public delegate void SourceErrorDelegate(string errorMessage);

/// <summary>An audio codec as SDP names it: payload type, name, sample rate and RTP clock.</summary>
public struct AudioFormat
{
    public static readonly AudioFormat Empty = new();

    public AudioFormat(int formatID, string formatName, int clockRate, int rtpClockRate, int channelCount = 1, string? parameters = null)
    {
        FormatID = formatID;
        FormatName = formatName;
        ClockRate = clockRate;
        RtpClockRate = rtpClockRate;
        ChannelCount = channelCount;
        Parameters = parameters;
    }

    public int FormatID { get; }
    public string FormatName { get; }
    /// <summary>Sample rate of the PCM that the codec takes and gives.</summary>
    public int ClockRate { get; }
    /// <summary>Clock of the RTP timestamps (G.722: 8000 for 16 kHz audio).</summary>
    public int RtpClockRate { get; }
    public int ChannelCount { get; }
    public string? Parameters { get; }

    public bool IsEmpty() => FormatName is null;
}

public class EncodedAudioFrame
{
    public EncodedAudioFrame(AudioFormat audioFormat, byte[] encodedAudio)
    {
        AudioFormat = audioFormat;
        EncodedAudio = encodedAudio;
    }

    public AudioFormat AudioFormat { get; }
    public byte[] EncodedAudio { get; }
}

public interface IAudioSource
{
    event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    List<AudioFormat> GetAudioSourceFormats();
    void SetAudioSourceFormat(AudioFormat audioFormat);
    Task StartAudio();
    Task CloseAudio();
}

public interface IAudioSink
{
    void GotEncodedMediaFrame(EncodedAudioFrame frame);
    List<AudioFormat> GetAudioSinkFormats();
    void SetAudioSinkFormat(AudioFormat audioFormat);
    Task StartAudioSink();
    Task CloseAudioSink();
}
