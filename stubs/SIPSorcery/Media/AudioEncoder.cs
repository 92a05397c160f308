// Stand-in for SIPSorcery's AudioEncoder, written from its callers and the codec standards:
// G.711 (PCMU 0, PCMA 8, RFC 3551), G.722 (9: 16 kHz audio on an 8000 RTP clock) and Opus through
// Concentus (RFC 7587: opus/48000/2; mono is sent). G.729 is not here: no served package does it.
using Concentus;
using Concentus.Enums;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>Encodes and decodes the codecs that <see cref="SupportedFormats"/> lists.</summary>
public class AudioEncoder
{
    public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
    {
        SupportedFormats = [new(0, "PCMU", 8000, 8000), new(8, "PCMA", 8000, 8000), new(9, "G722", 16000, 8000)];
        if (includeOpus) SupportedFormats.Add(new(111, "OPUS", 48000, 48000, 2));
    }

    // Coders keep state between frames, one for each direction.
    private readonly G722Codec _g722Encoder = new(), _g722Decoder = new();
    private IOpusEncoder? _opusEncoder;
    private IOpusDecoder? _opusDecoder;

    public List<AudioFormat> SupportedFormats { get; }

    public byte[] EncodeAudio(short[] pcm, AudioFormat format) => format.FormatName switch
    {
        "PCMU" => pcm.Select(MuLawEncode).ToArray(),
        "PCMA" => pcm.Select(ALawEncode).ToArray(),
        "G722" => _g722Encoder.Encode(pcm),
        "OPUS" => EncodeOpus(pcm),
        _ => throw new NotSupportedException(format.FormatName),
    };

    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) => format.FormatName switch
    {
        "PCMU" => encodedSample.Select(MuLawDecode).ToArray(),
        "PCMA" => encodedSample.Select(ALawDecode).ToArray(),
        "G722" => _g722Decoder.Decode(encodedSample),
        "OPUS" => DecodeOpus(encodedSample),
        _ => throw new NotSupportedException(format.FormatName),
    };

    private byte[] EncodeOpus(short[] pcm)
    {
        _opusEncoder ??= OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        var output = new byte[1275];
        var length = _opusEncoder.Encode(pcm, pcm.Length, output, output.Length);
        return output.Take(length).ToArray();
    }

    private short[] DecodeOpus(byte[] encoded)
    {
        _opusDecoder ??= OpusCodecFactory.CreateDecoder(48000, 1);
        // Up to 120 ms at 48 kHz.
        var output = new short[5760];
        var samples = _opusDecoder.Decode(encoded, output, output.Length, false);
        return output.Take(samples).ToArray();
    }

    // G.711 μ-law: bias 132, eight segments, all bits inverted.
    private static byte MuLawEncode(short s)
    {
        var v = Math.Min(Math.Abs((int)s), 32635) + 132;
        var exponent = 7;
        for (var mask = 0x4000; (v & mask) == 0; mask >>= 1) exponent--;
        return (byte)~((s < 0 ? 0x80 : 0) | exponent << 4 | (v >> (exponent + 3)) & 0x0F);
    }

    private static short MuLawDecode(byte b)
    {
        b = (byte)~b;
        var v = ((((b & 0x0F) << 3) + 132) << ((b >> 4) & 7)) - 132;
        return (short)((b & 0x80) != 0 ? -v : v);
    }

    // G.711 A-law: 12-bit magnitude, segment 0 linear, even bits inverted.
    private static byte ALawEncode(short s)
    {
        var v = Math.Min(Math.Abs((int)s) >> 3, 4095);
        var exponent = 0;
        while (v >= 32 << exponent && exponent < 7) exponent++;
        return (byte)(((s >= 0 ? 0x80 : 0) | exponent << 4 | (v >> Math.Max(exponent, 1)) & 0x0F) ^ 0x55);
    }

    private static short ALawDecode(byte b)
    {
        b ^= 0x55;
        var exponent = (b >> 4) & 7;
        var v = exponent == 0 ? ((b & 0x0F) << 1) + 1 : (((b & 0x0F) << 1) + 33) << (exponent - 1);
        return (short)((b & 0x80) != 0 ? v << 3 : -(v << 3));
    }
}
