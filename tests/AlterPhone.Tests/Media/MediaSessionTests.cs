using System.IO;
using System.Net;
using AlterPhone.Core.Audio;
using AlterPhone.Core.Recording;
using SIPSorcery.Media;
using SIPSorcery.Net;

namespace AlterPhone.Tests.Media;

public class MediaSessionTests
{
    private static VoIPMediaSession Session(CallAudioEndPoint endPoint, RtpSecureMediaOptionEnum srtp = RtpSecureMediaOptionEnum.RtpAvp) =>
        new(new VoIPMediaSessionConfig { MediaEndPoint = endPoint.ToMediaEndPoints(), BindAddress = IPAddress.Loopback, RtpSecureMediaOption = srtp }) { AcceptRtpFromAny = true };

    [Fact]
    public async Task OfferAnswerCarriesToneInAnswerersOrder()
    {
        var caller = new CallAudioEndPoint(new AudioHub(), ["PCMU", "PCMA"]);
        var callee = new CallAudioEndPoint(new AudioHub(), ["PCMA", "PCMU"]);
        var a = Session(caller);
        var b = Session(callee);
        var answer = b.CreateAnswer(a.CreateOffer(null), null);
        Assert.True(a.SetRemoteAnswer(answer!));
        Assert.Equal("PCMU", caller.Codec);
        Assert.Equal("PCMU", callee.Codec);

        var heard = await Tone.Carry(caller, callee, a, b);
        Assert.InRange(heard, 950, 1050);
    }

    [Theory]
    [InlineData(RtpSecureMediaOptionEnum.SdpSDesRequired, RtpSecureMediaOptionEnum.SdpSDesRequired, true, true)]
    [InlineData(RtpSecureMediaOptionEnum.SdpSDesRequired, RtpSecureMediaOptionEnum.RtpAvp, false, false)]
    [InlineData(RtpSecureMediaOptionEnum.RtpAvp, RtpSecureMediaOptionEnum.SdpSDesRequired, false, false)]
    [InlineData(RtpSecureMediaOptionEnum.SdpSDesBestEffort, RtpSecureMediaOptionEnum.RtpAvp, true, false)]
    [InlineData(RtpSecureMediaOptionEnum.SdpSDesBestEffort, RtpSecureMediaOptionEnum.SdpSDesBestEffort, true, true)]
    public async Task SrtpOptionsAgreeOrFail(RtpSecureMediaOptionEnum offerer, RtpSecureMediaOptionEnum answerer, bool connects, bool encrypted)
    {
        var caller = new CallAudioEndPoint(new AudioHub(), ["PCMU"]);
        var callee = new CallAudioEndPoint(new AudioHub(), ["PCMU"]);
        var a = Session(caller, offerer);
        var b = Session(callee, answerer);
        var answer = b.CreateAnswer(a.CreateOffer(null), null);
        Assert.Equal(connects, answer is not null && a.SetRemoteAnswer(answer));
        if (!connects) return;
        Assert.Equal(encrypted, answer!.Contains("a=crypto:1 AES_CM_128_HMAC_SHA1_80 inline:"));
        Assert.InRange(await Tone.Carry(caller, callee, a, b), 950, 1050);
    }

    [Fact]
    public void SrtpRoundTripsAndRefusesTamperedPackets()
    {
        var key = Enumerable.Range(0, 30).Select(i => (byte)i).ToArray();
        var plain = new byte[] { 0x80, 0, 0x12, 0x34, 0, 0, 0, 160, 1, 2, 3, 4 }.Concat(Enumerable.Repeat((byte)0xFF, 160)).ToArray();
        var wire = new SrtpContext(key).Protect(plain);
        Assert.Equal(plain.Length + 10, wire.Length);
        Assert.DoesNotContain(Enumerable.Range(12, 160), i => wire[i] == 0xFF && wire[i + 1] == 0xFF && wire[i + 2] == 0xFF);
        var receiver = new SrtpContext(key);
        Assert.Equal(plain, receiver.Unprotect(wire, wire.Length));
        wire[40] ^= 1;
        Assert.Null(receiver.Unprotect(wire, wire.Length));
    }
}

/// <summary>Sends a 1 kHz tone from one endpoint and finds its pitch in the other's recording.</summary>
internal static class Tone
{
    public static async Task<double> Carry(CallAudioEndPoint from, CallAudioEndPoint to, VoIPMediaSession a, VoIPMediaSession b)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        to.Recorder = new CallRecorder(path, stereo: true);
        await a.Start();
        await b.Start();
        for (var frame = 0; frame < 60; frame++)
        {
            from.PushMicFrame(Enumerable.Range(frame * 320, 320).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 1000 * i / 16000))).ToArray());
            to.PushMicFrame(new short[320]);
            await Task.Delay(20);
        }
        to.Recorder.Dispose();
        a.Close("done");
        b.Close("done");
        var wav = File.ReadAllBytes(path);
        File.Delete(path);
        return Pitch(Enumerable.Range(0, (wav.Length - 44) / 4).Select(i => BitConverter.ToInt16(wav, 44 + 4 * i + 2)).ToArray());
    }

    /// <summary>Frequency from zero crossings between the first and last loud sample.</summary>
    public static double Pitch(short[] pcm)
    {
        var first = Array.FindIndex(pcm, s => Math.Abs((int)s) > 2000);
        var last = Array.FindLastIndex(pcm, s => Math.Abs((int)s) > 2000);
        if (first < 0 || last - first < 1600) return 0;
        var crossings = Enumerable.Range(first, last - first).Count(i => pcm[i] < 0 != pcm[i + 1] < 0);
        return crossings / 2.0 * 16000 / (last - first);
    }
}

public class CodecTests
{
    [Theory]
    [InlineData("PCMU")]
    [InlineData("PCMA")]
    [InlineData("G722")]
    [InlineData("OPUS")]
    public void RoundTripKeepsPitch(string codec)
    {
        var encoder = new AudioEncoder(false, true);
        var format = encoder.SupportedFormats.Single(f => f.FormatName == codec);
        var n = format.ClockRate / 50;
        var output = Enumerable.Range(0, 25).SelectMany(frame => encoder.DecodeAudio(encoder.EncodeAudio(
            Enumerable.Range(frame * n, n).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 1000 * i / format.ClockRate))).ToArray(), format), format));
        Assert.InRange(Tone.Pitch(PcmResampler.Resample(output.ToArray(), format.ClockRate, 16000)), 980, 1020);
    }
}
