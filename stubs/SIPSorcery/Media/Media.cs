using System.Net;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Sys
{
    public class PortRange
    {
        public PortRange(int start, int end) { Start = start; End = end; }
        public int Start { get; }
        public int End { get; }
    }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio, video, application }

    public enum RtpSecureMediaOptionEnum { RtpAvp, SdpSDesBestEffort, SdpSDesRequired }

    public class RTPHeader
    {
        public ushort SequenceNumber { get; set; }
    }

    public class RTPPacket
    {
        public RTPHeader Header { get; } = new();
        public byte[] Payload { get; set; } = [];
    }
}

namespace SIPSorcery.Media
{
    public class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }

    public class VoIPMediaSessionConfig
    {
        public MediaEndPoints MediaEndPoint { get; set; } = new();
        public IPAddress? BindAddress { get; set; }
        public RtpSecureMediaOptionEnum RtpSecureMediaOption { get; set; }
        public PortRange? RtpPortRange { get; set; }
    }

    /// <summary>The media of one call: RTP socket, SDP offer/answer, codecs.</summary>
    public class VoIPMediaSession
    {
        public VoIPMediaSession(VoIPMediaSessionConfig config) => throw new NotSupportedException();

        public bool AcceptRtpFromAny { get; set; }
        public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

        public void Close(string reason) => throw new NotSupportedException();
    }

    /// <summary>Encodes and decodes the codecs that <see cref="SupportedFormats"/> lists.</summary>
    public class AudioEncoder
    {
        public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false) => throw new NotSupportedException();

        public List<AudioFormat> SupportedFormats { get; } = [];

        public byte[] EncodeAudio(short[] pcm, AudioFormat format) => throw new NotSupportedException();
        public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) => throw new NotSupportedException();
    }
}
