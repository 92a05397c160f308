/*
 * Runs two or three registered test phones (101, 102, 103) against the SIP server and drives whole
 * calls through CallManager: dialing, ringing, answering, media, hold, DTMF, transfer, call
 * waiting and auto-answer. Pair starts the caller and callee and waits until both are registered,
 * so every test can dial at once. Most tests start DialAsync without awaiting it. The callee is
 * then driven through NextIncoming and AnswerAsync or Reject. Only after that is the dial task
 * awaited, because it completes once the call is answered or has ended.
 */
using AlterPhone.Core.History;
using AlterPhone.Core.Models;
using AlterPhone.Core.Sip;

namespace AlterPhone.Tests.Sip;

[Collection(SipCollection.Name)]
public class CallTests
{
    /// <summary>
    /// Only the callee (102) gets calleeSetup, so settings such as Do Not Disturb or auto-answer
    /// apply to the answering side. Both registrations must finish before any test dials, or the
    /// server would have no binding for 102.
    /// </summary>
    private static async Task<(Phone, Phone)> Pair(Action<AppSettings>? calleeSetup = null, SipTransport transport = SipTransport.Udp)
    {
        var a = await Phone.StartAsync("101", transport);
        var b = await Phone.StartAsync("102", transport, calleeSetup);
        await Task.WhenAll(a.Registered(), b.Registered());
        return (a, b);
    }

    /// <summary>Over TCP and TLS kamailio reaches the callee on the connection that registered it.</summary>
    [Theory]
    [InlineData(true, SipTransport.Udp)]
    [InlineData(false, SipTransport.Tcp)]
    [InlineData(true, SipTransport.Tls)]
    public async Task CallRingsConnectsCarriesToneAndHangsUp(bool callerHangsUp, SipTransport transport)
    {
        var (a, b) = await Pair(transport: transport);
        await using var _ = a;
        await using var __ = b;
        // Not awaited here: the task completes only when the callee answers or the call ends, so
        // awaiting it now would block before the test answers.
        var dial = a.Manager.DialAsync(a.Account.Id, "102");
        var incoming = await b.NextIncoming();
        // Waits until the caller has seen the callee ring, so the answer comes after the ringing
        // state rather than racing it.
        await Phone.Until(() => a.Manager.Calls.Single().State == CallState.Ringing);
        await b.Manager.AnswerAsync(incoming);
        // The dial task now completes with the answered call, which is the caller's leg of the
        // same dialog as incoming.
        var outgoing = (await dial)!;

        Assert.Equal((CallState.Connected, CallState.Connected), (outgoing.State, incoming.State));
        Assert.NotEqual("", outgoing.Codec);
        Assert.Equal(outgoing.Codec, incoming.Codec);
        // Proves media flows from caller to callee: the callee's device must report a
        // ToneShare(1000) above 0.5.
        await Phone.Until(() => b.Device.ToneShare(1000) > 0.5, 5000, "the caller's tone at the callee");

        // Picks which side hangs up. With callerHangsUp true, a hangs up its outgoing leg and b's
        // incoming leg must reach Ended from the remote BYE. The two sides then get different end
        // reasons, one for a local and one for a remote hangup.
        var (mine, theirs) = callerHangsUp ? (outgoing, incoming) : (incoming, outgoing);
        (callerHangsUp ? a : b).Manager.Hangup(mine);
        await Phone.Until(() => theirs.State == CallState.Ended);
        Assert.Equal(("Вызов завершён", "Собеседник завершил вызов"), (mine.EndReason, theirs.EndReason));
    }

    [Theory]
    [InlineData("cancel", "Вызов отменён", "Звонящий положил трубку")]
    [InlineData("reject", "Абонент занят", "Отклонён")]
    [InlineData("dnd", "Абонент недоступен", "Отклонён: режим «Не беспокоить»")]
    public async Task UnansweredCallEnds(string how, string callerReason, string calleeReason)
    {
        // Do Not Disturb is switched on only for the "dnd" case. The callee then refuses without
        // an incoming call ever surfacing, which is why the block below is skipped for it.
        var (a, b) = await Pair(s => s.Behavior.DoNotDisturb = how == "dnd");
        await using var _ = a;
        await using var __ = b;
        var dial = a.Manager.DialAsync(a.Account.Id, "102");
        if (how != "dnd")
        {
            var incoming = await b.NextIncoming();
            await Phone.Until(() => a.Manager.Calls.Single().State == CallState.Ringing);
            // "cancel" hangs up the caller's still-ringing call. "reject" has the callee turn it
            // down instead.
            if (how == "cancel") a.Manager.Hangup(a.Manager.Calls.Single());
            else b.Manager.Reject(incoming);
        }
        // In every case the dial task completes with an unanswered call, carrying the reason the
        // caller sees.
        Assert.Equal(callerReason, (await dial)!.EndReason);
        await Phone.Until(() => b.Finished.Count == 1);
        // Whichever way it ended, the callee records one finished call, and it is filed as Missed
        // in history.
        Assert.Equal((calleeReason, CallDirection.Missed), (b.Finished[0].EndReason, b.Finished[0].ToRecord().Direction));
    }

    [Fact]
    public async Task HoldResumeAndDtmfReachTheFarSide()
    {
        var (a, b) = await Pair();
        await using var _ = a;
        await using var __ = b;
        var (outgoing, incoming) = await a.CallAsync(b);
        bool digit = false;
        // A 4-byte RTP payload whose first byte is 5 matches an RFC 4733 telephone-event for digit
        // 5. The flag is OR-ed, so once one such packet arrives it stays true even if later
        // packets differ.
        incoming.Media!.OnRtpPacketReceived += (_, _, p) => digit |= p.Payload.Length == 4 && p.Payload[0] == 5;

        // Hold and resume are done by the caller. The far side must see RemoteHold go on and then
        // off, which shows both re-INVITEs arrived.
        a.Manager.Hold(outgoing);
        await Phone.Until(() => incoming.RemoteHold, 5000, "remote hold");
        a.Manager.Resume(outgoing);
        await Phone.Until(() => !incoming.RemoteHold, 5000, "remote resume");
        await a.Manager.SendDtmfAsync('5');
        await Phone.Until(() => digit, 5000, "RFC 4733 event 5");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task BlindTransferConnectsTheOtherPartyWithThirdPhone(bool transfereeAnswered)
    {
        var (a, b) = await Pair();
        await using var _ = a;
        await using var __ = b;
        await using var c = await Phone.StartAsync("103");
        await c.Registered();
        var (outgoing, incoming) = await a.CallAsync(b);
        // When transfereeAnswered is true, the caller (a) transfers its leg, so the answering
        // phone b is moved to 103. Otherwise b transfers and a is moved. In both cases
        // transfereeLeg is the leg that stays up.
        var (transferor, leg, transfereeLeg) = transfereeAnswered ? (a, outgoing, incoming) : (b, incoming, outgoing);

        // The transfer task completes only after 103 answers, so it is started before the third
        // phone picks up.
        var transfer = transferor.Manager.TransferAsync(leg, "103");
        var atC = await c.NextIncoming();
        await c.Manager.AnswerAsync(atC);
        Assert.True(await transfer);
        // The transferor's own leg ends, and its end reason names the target number.
        Assert.Equal("Переведён на 103", leg.EndReason);
        await Phone.Until(() => c.Device.ToneShare(1000) > 0.5, 5000, "the transferred party's tone at the third phone");
        // After the transfer the transferee's original call object still reads Connected, now with
        // media to the third phone.
        Assert.Equal((CallState.Connected, CallState.Connected), (transfereeLeg.State, atC.State));
    }

    [Fact]
    public async Task SecondIncomingCallWaitsWhileTalking()
    {
        var (a, b) = await Pair();
        await using var _ = a;
        await using var __ = b;
        await using var c = await Phone.StartAsync("103");
        await c.Registered();
        var (first, firstIn) = await a.CallAsync(b);

        // b is already talking to a when c calls, so b's second incoming call is flagged Waiting.
        // Connecting it puts the first call on hold, and a sees that as RemoteHold.
        var (second, secondIn) = await c.CallAsync(b);
        Assert.True(b.Incoming[1].Waiting);
        Assert.Equal((CallState.OnHold, CallState.Connected), (firstIn.State, secondIn.State));
        await Phone.Until(() => first.RemoteHold, 5000, "first caller held");
    }

    [Fact]
    public async Task AutoAnswerConnects()
    {
        // Auto-answer with zero delay means the dial task completes already Connected, with no
        // AnswerAsync from the test.
        var (a, b) = await Pair(s => (s.Behavior.AutoAnswer, s.Behavior.AutoAnswerDelaySeconds) = (true, 0));
        await using var _ = a;
        await using var __ = b;
        var call = await a.Manager.DialAsync(a.Account.Id, "102");
        Assert.Equal(CallState.Connected, call!.State);
    }
}
