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
