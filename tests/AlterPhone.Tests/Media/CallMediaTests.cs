/*
 * Starts phones 103 and 104 against the SIP server shared by the collection and checks their
 * media. The codec put first on both phones is the one negotiated, and it carries the caller's
 * tone to the callee. SRTP required on both sides leaves RTP payloads unreadable on the wire. SRTP
 * required against a phone without it ends the call with 488.
 */
using System.Net;
using System.Net.Sockets;
using AlterPhone.Core.Models;
using AlterPhone.Core.Sip;
using AlterPhone.Tests.Sip;

namespace AlterPhone.Tests.Media;

/// <summary>Codecs and SRTP between two phones through kamailio.</summary>
[Collection(SipCollection.Name)]
public class CallMediaTests
{
    /// <summary>
    /// Waits for both registrations so the callee can be reached, then returns the caller's and
    /// callee's legs.
    /// </summary>
    private static async Task<(Call Out, Call In)> Connect(Phone caller, Phone callee)
    {
        await Task.WhenAll(caller.Registered(), callee.Registered());
        return await caller.CallAsync(callee);
    }

    [Theory]
    [InlineData("G722")]
    [InlineData("PCMA")]
    [InlineData("PCMU")]
    [InlineData("OPUS")]
    public async Task LeadingCodecCarriesTone(string codec)
    {
        // Moves the codec to the head of the list; both phones use this setup, so both prefer it.
        void Lead(AppSettings s)
        {
            var first = s.Codecs.Single(c => c.Name == codec);
            s.Codecs.Remove(first);
            s.Codecs.Insert(0, first);
        }
        await using var a = await Phone.StartAsync("103", setup: Lead);
        await using var b = await Phone.StartAsync("104", setup: Lead);
        var (call, _) = await Connect(a, b);
        Assert.Equal(CallState.Connected, call.State);
        Assert.Equal(codec, call.Codec);
        await Phone.Until(() => b.Device.ToneShare(1000) > 0.5, 5000, "the caller's tone at the callee");
    }

    [Fact]
    public async Task SrtpRequiredOnBothSidesEncryptsTheWire()
    {
        await using var a = await Phone.StartAsync("103", setup: s => s.Network.Srtp = SrtpMode.Required);
        await using var b = await Phone.StartAsync("104", setup: s => s.Network.Srtp = SrtpMode.Required);
        // Every UDP packet that reaches this host, IP header included (needs root).
        using var wire = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp) { ReceiveTimeout = 2000 };
        // Port 0 on a raw socket does not filter: every UDP packet arrives with its IP header.
        wire.Bind(new IPEndPoint(IPAddress.Any, 0));
        var (call, incoming) = await Connect(a, b);
        Dictionary<ushort, byte[]> plain = [];
        // Keeps each decrypted payload by sequence number as the callee's media stack receives it,
        // to compare with the bytes on the wire.
        incoming.Media.OnRtpPacketReceived += (_, _, p) => { lock (plain) plain[p.Header.SequenceNumber] = p.Payload; };
        await Phone.Until(() => b.Device.ToneShare(1000) > 0.5, 5000, "the caller's tone at the callee");

        var buffer = new byte[2048];
        var compared = 0;
        while (compared < 5)
        {
            var length = wire.Receive(buffer);
            // The IPv4 header length is the low nibble times 4; the 8-byte UDP header follows, so
            // rtp indexes the RTP header.
            var rtp = 4 * (buffer[0] & 0x0F) + 8;
            // RTP sequence number, big-endian in bytes 2–3 of the RTP header.
            ushort seq = (ushort)(buffer[rtp + 2] << 8 | buffer[rtp + 3]);
            byte[]? payload;
            lock (plain) plain.TryGetValue(seq, out payload);
            // Compares only version-2 packets with no padding, extension or CSRC (first byte
            // 0x80), whose sequence has a decrypted payload and whose length is 12-byte header +
            // payload + 10; the 10 bytes fit an 80-bit SRTP authentication tag.
            if (buffer[rtp] != 0x80 || payload is null || length != rtp + 12 + payload.Length + 10) continue;
            // The length is the same but the bytes differ, so the payload was encrypted.
            Assert.NotEqual(payload, buffer.Skip(rtp + 12).Take(payload.Length));
            compared++;
        }
        Assert.Equal(CallState.Connected, call.State);
    }

    [Fact]
    public async Task SrtpRequiredAgainstOffFailsTheCall()
    {
        await using var a = await Phone.StartAsync("103", setup: s => s.Network.Srtp = SrtpMode.Required);
        await using var b = await Phone.StartAsync("104");
        var (call, incoming) = await Connect(a, b);
        Assert.Equal(CallState.Ended, call.State);
        // 488 is SIP's Not Acceptable Here; the callee's leg keeps its own reason text.
        Assert.StartsWith("488", call.EndReason);
        Assert.Equal("Не удалось принять вызов", incoming.EndReason);
    }
}
