using System.Net;
using AlterPhone.Core.Audio;
using SIPSorcery.Media;
using SIPSorcery.Net;
using static SIPSorcery.Net.RtpSecureMediaOptionEnum;

namespace AlterPhone.Tests.Media;

/// <summary>SDP and SRTP rules between two media sessions on 127.0.0.1 (calls: CallMediaTests).</summary>
public class MediaSessionTests
{
    private static VoIPMediaSession Session(CallAudioEndPoint endPoint, RtpSecureMediaOptionEnum srtp = RtpAvp) =>
        new(new VoIPMediaSessionConfig { MediaEndPoint = endPoint.ToMediaEndPoints(), BindAddress = IPAddress.Loopback, RtpSecureMediaOption = srtp });

    [Fact]
    public void AnswerKeepsTheOfferersCodecOrder()
    {
        var caller = new CallAudioEndPoint(new AudioHub(), ["PCMU", "PCMA"]);
        var callee = new CallAudioEndPoint(new AudioHub(), ["PCMA", "PCMU"]);
        var a = Session(caller);
        var b = Session(callee);
        Assert.True(a.SetRemoteAnswer(b.CreateAnswer(a.CreateOffer(null), null)!));
        a.Close("done");
        b.Close("done");
        Assert.Equal("PCMU", caller.Codec);
        Assert.Equal("PCMU", callee.Codec);
    }

    [Theory]
    [InlineData(RtpAvp, SdpSDesRequired, false, false)]
    [InlineData(SdpSDesBestEffort, RtpAvp, true, false)]
    [InlineData(SdpSDesBestEffort, SdpSDesBestEffort, true, true)]
    public async Task SrtpOptionsAgreeOrFail(RtpSecureMediaOptionEnum offerer, RtpSecureMediaOptionEnum answerer, bool connects, bool encrypted)
    {
        var caller = new CallAudioEndPoint(new AudioHub(), ["PCMU"]);
        var callee = new CallAudioEndPoint(new AudioHub(), ["PCMU"]);
        var a = Session(caller, offerer);
        var b = Session(callee, answerer);
        var answer = b.CreateAnswer(a.CreateOffer(null), null);
        var agreed = answer is not null && a.SetRemoteAnswer(answer);
        await a.Start();
        await b.Start();
        // Audio passes under the protection agreed on (SRTP drops what it cannot authenticate).
        for (var i = 0; i < 50 && agreed && callee.FramesReceived == 0; i++)
        {
            caller.PushMicFrame(new short[320]);
            await Task.Delay(20);
        }
        a.Close("done");
        b.Close("done");
        Assert.Equal(connects, agreed);
        Assert.Equal(connects, callee.FramesReceived > 0);
        Assert.Equal(encrypted, answer?.Contains("a=crypto:1 AES_CM_128_HMAC_SHA1_80 inline:") == true);
    }

    [Fact]
    public void SrtpRefusesATamperedPacket()
    {
        var key = Enumerable.Range(0, 30).Select(i => (byte)i).ToArray();
        var plain = new byte[] { 0x80, 0, 0x12, 0x34, 0, 0, 0, 160, 1, 2, 3, 4 }.Concat(new byte[160]).ToArray();
        var wire = new SrtpContext(key).Protect(plain);
        var receiver = new SrtpContext(key);
        Assert.Equal(plain, receiver.Unprotect(wire, wire.Length));
        wire[40] ^= 1;
        Assert.Null(receiver.Unprotect(wire, wire.Length));
    }
}
