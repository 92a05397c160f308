/*
 * Coordinates SIP calls across several accounts. Settings become one client per account, and
 * incoming INVITEs and outgoing dials become Call objects in a shared list. User actions (answer,
 * hold, transfer, DTMF, recording) move those calls between states. The _sync lock guards the
 * client, signature, pending-restart and call collections, while events are raised outside it.
 * Every path that finishes a call goes through EndCall, which frees its resources and restarts any
 * account whose settings changed during the call. Clients exist only after ApplySettingsAsync has
 * run, so it must be called before dialling or receiving calls.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using AlterPhone.Core.Audio;
using AlterPhone.Core.History;
using AlterPhone.Core.Models;
using AlterPhone.Core.Recording;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace AlterPhone.Core.Sip;

/// <summary>
/// Multi-account call coordinator: one <see cref="SipAccountClient"/> per account, up to four concurrent calls.
/// Only one call is ever active — starting/answering a call holds the others.
/// </summary>
public sealed class CallManager : IAsyncDisposable
{
    /// <summary>
    /// Limit on calls that are not Ended. DialAsync throws once it is reached, and incoming INVITEs
    /// get 486 Busy Here; with four calls held or ringing, a fifth INVITE is refused.
    /// </summary>
    public const int MaxCalls = 4;

    /// <summary>
    /// Shared audio hub: its Active endpoint is the one call that is heard. Acquire and Release are
    /// paired per call through Call.AudioAcquired.
    /// </summary>
    public AudioHub Audio { get; } = new();

    public event Action? AccountsChanged;
    public event Action? CallsChanged;
    /// <summary>
    /// The bool is true when other unfinished calls already existed when this one arrived.
    /// </summary>
    public event Action<Call, bool>? IncomingCall;   // (call, hasCurrentCall)
    /// <summary>
    /// Raised from EndCall for each finished call, and also for INVITEs refused by Do Not Disturb
    /// or busy, which never enter the call list.
    /// </summary>
    public event Action<Call>? CallFinished;

    private readonly object _sync = new();
    private readonly Dictionary<Guid, SipAccountClient> _clients = [];
    /// <summary>
    /// Per-account JSON fingerprint of registration-relevant settings. ApplySettingsAsync compares
    /// it to choose between a display-only update and a full client rebuild.
    /// </summary>
    private readonly Dictionary<Guid, string> _signatures = [];
    /// <summary>
    /// Accounts whose settings changed while they had a call; EndCall rebuilds them once their last
    /// call is gone.
    /// </summary>
    private readonly HashSet<Guid> _pendingRestart = [];
    /// <summary>
    /// Unfinished calls only: EndCall sets Ended and removes the entry under the same lock.
    /// </summary>
    private readonly List<Call> _calls = [];
    private AppSettings _settings = new();

    /// <summary>
    /// Both return copies made under the lock, so callers can iterate while EndCall removes calls;
    /// HangupAll and the hold loops rely on this.
    /// </summary>
    public IReadOnlyList<Call> Calls { get { lock (_sync) return _calls.ToList(); } }
    public IReadOnlyList<SipAccountClient> Clients { get { lock (_sync) return _clients.Values.ToList(); } }
    public SipAccountClient? Client(Guid accountId) { lock (_sync) return _clients.GetValueOrDefault(accountId); }

    /// <summary>The call that is audible/interactive right now (connected one, otherwise the one being dialled).</summary>
    public Call? ActiveCall
    {
        get
        {
            // A connected call wins over one being dialled; calls that are OnHold or Incoming are
            // never returned.
            lock (_sync)
                return _calls.FirstOrDefault(c => c.State == CallState.Connected)
                    ?? _calls.FirstOrDefault(c => c.State is CallState.Dialing or CallState.Ringing);
        }
    }

    public Call? RingingIncoming { get { lock (_sync) return _calls.FirstOrDefault(c => c.State == CallState.Incoming); } }

    public CallManager()
    {
        // Unsubscribed in DisposeAsync; the handler also checks _disposed.
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
    }

    /// <summary>Применить новые настройки: перезапустить только то, что изменилось, а аккаунты с идущими звонками — по окончании вызова.</summary>
    public async Task ApplySettingsAsync(AppSettings settings)
    {
        List<SipAccountClient> restart = [];
        List<SipAccountClient> removed = [];

        lock (_sync)
        {
            // Settings are cloned so later edits to the caller's object do not leak in. Volumes
            // are percentages, e.g. MicVolume 80 becomes gain 0.8.
            _settings = settings.Clone();
            Audio.MicGain = _settings.Audio.MicVolume / 100f;
            Audio.SpeakerGain = _settings.Audio.SpeakerVolume / 100f;
            Audio.NoiseGate = _settings.Audio.NoiseGate;
            SipLogger.Enabled = _settings.Network.SipLog;

            // Clients whose account id no longer appears in the settings are detached here and
            // stopped after the lock is released.
            foreach (var id in _clients.Keys.ToList())
                if (_settings.Accounts.All(a => a.Id != id))
                {
                    removed.Add(_clients[id]);
                    _clients.Remove(id);
                    _signatures.Remove(id);
                }

            foreach (var account in _settings.Accounts)
            {
                var signature = Signature(account, _settings);
                // _signatures has an entry for every id in _clients, because both are written and
                // removed together.
                if (_clients.TryGetValue(account.Id, out var existing) && _signatures[account.Id] == signature)
                {
                    // same credentials/route, only the display fields are updated
                    existing.Account.Label = account.Label;
                    existing.Account.DisplayName = account.DisplayName;
                    existing.Account.ColorIndex = account.ColorIndex;
                    continue;
                }

                // The stale signature is left in place here; EndCall later blanks it so the next
                // pass treats the account as changed.
                if (existing is not null && _calls.Any(c => c.Client == existing))
                {
                    _pendingRestart.Add(account.Id); // restart after the call ends
                    continue;
                }

                if (existing is not null)
                    removed.Add(existing);

                // New clients are started together after the lock; StateChanged just forwards to
                // AccountsChanged.
                var client = new SipAccountClient(account, _settings);
                client.StateChanged += _ => AccountsChanged?.Invoke();
                client.IncomingInvite += OnIncomingInvite;
                _clients[account.Id] = client;
                _signatures[account.Id] = signature;
                restart.Add(client);
            }
        }

        // Stopping is awaited, so it runs outside the lock. Removed clients are no longer in
        // _clients, so Client() cannot hand them to a new dial.
        foreach (var client in removed)
            await client.StopAsync(true);

        AccountsChanged?.Invoke();
        await Task.WhenAll(restart.Select(c => c.StartAsync()));
    }

    /// <summary>
    /// Restarts the given account, or every account when accountId is null, skipping any client
    /// with a listed call so a reconnect never interrupts a call.
    /// </summary>
    public async Task ReconnectAsync(Guid? accountId = null)
    {
        List<SipAccountClient> targets;
        lock (_sync)
            targets = _clients.Values
                .Where(c => accountId is null || c.Account.Id == accountId)
                .Where(c => _calls.All(call => call.Client != c))
                .ToList();
        await Task.WhenAll(targets.Select(c => c.StartAsync()));
    }

    /// <summary>
    /// Only fields that affect registration or routing go into the fingerprint, so editing Label,
    /// DisplayName or ColorIndex never restarts a client. Effective port and transport are
    /// included, so changed global defaults also restart accounts that inherit them.
    /// </summary>
    private static string Signature(Account a, AppSettings s) =>
        System.Text.Json.JsonSerializer.Serialize(
            new { a.Username, a.AuthUsername, a.ProtectedPassword, a.Server, a.Enabled, Port = a.EffectivePort(s), Transport = a.EffectiveTransport(s), a.Route, s.Network.RegisterExpiry, s.Network.LocalSipPort });

    private CancellationTokenSource? _networkDebounce;
    private bool _disposed;

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        // Each address change cancels the previous timer, so a burst causes one ReconnectAsync 3 s
        // after the last change; changes at 0 s and 1 s reconnect at about 4 s.
        if (!_settings.Network.ReRegisterOnNetworkChange || _disposed) return;
        _networkDebounce?.Cancel();
        var cts = _networkDebounce = new CancellationTokenSource();
        Task.Delay(3000, cts.Token).ContinueWith(t => { if (!t.IsCanceled) _ = ReconnectAsync(); }, TaskScheduler.Default);
    }

    // ---------- dialling / answering ----------

    /// <summary>Place a call through the given account. Currently active call group is put on hold first.</summary>
    public async Task<Call?> DialAsync(Guid accountId, string target)
    {
        // Fails fast when the account is unknown or has no transport yet, putting its status text
        // in the message.
        var client = Client(accountId) ?? throw new InvalidOperationException("Аккаунт не найден");
        if (client.Transport is null)
            throw new InvalidOperationException("Аккаунт «" + client.Account.Title + "» не подключён: " + client.StatusText);
        // The number is cleaned, then rewritten by the user's rules; an empty result returns null
        // without creating a call.
        var number = NumberRules.Rewrite(NumberRules.Clean(target), _settings.Behavior.NumberRewrites);
        if (number.Length == 0) return null;

        Call call;
        lock (_sync)
        {
            // The limits are checked and the call added in one lock, so two concurrent dials
            // cannot both pass. Only one outgoing attempt may be dialling or ringing at a time.
            if (_calls.Count(c => c.State != CallState.Ended) >= MaxCalls)
                throw new InvalidOperationException("Слишком много одновременных вызовов");
            if (_calls.Any(c => c.State is CallState.Dialing or CallState.Ringing))
                throw new InvalidOperationException("Дождитесь окончания текущего набора");
            call = new Call(client, false, number, _settings.ContactName(number) ?? number) { Status = "Вызов…" };
            _calls.Add(call);
        }

        // Holding runs after the lock because Hold raises events; the new call is excluded.
        foreach (var other in Calls.Where(c => c != call && c.State == CallState.Connected))
            Hold(other);

        try
        {
            call.Ua = client.CreateUserAgent();
            WireUserAgent(call);
            call.Endpoint = new CallAudioEndPoint(Audio, EnabledCodecs());
            call.Media = CreateMedia(call);
            // AudioAcquired is set right after Acquire so EndCall releases the hub only when this
            // call actually acquired it.
            Audio.Acquire();
            call.AudioAcquired = true;
            Audio.Active = call.Endpoint;
        }
        catch (Exception ex)
        {
            // A setup failure ends the call with the exception text and still returns it, so the
            // caller sees the ended call and its reason.
            EndCall(call, ex.Message);
            return call;
        }
        CallsChanged?.Invoke();

        bool ok;
        try
        {
            var destination = client.BuildDestination(number);
            // Awaits until the dialog is answered or fails; meanwhile WireUserAgent handlers
            // update state, tones and FailReason.
            ok = await call.Ua!.Call(client.BuildCallDescriptor(destination), call.Media!);
        }
        catch (Exception ex)
        {
            call.FailReason = ex.Message;
            ok = false;
        }

        // Stops ringback only if this call is still the audible one.
        if (Audio.Active == call.Endpoint)
            Audio.StopTone();

        // Connects only if the INVITE succeeded and nothing ended or cancelled the call while it
        // was pending. Otherwise the reason prefers a local cancel, then the failure set by
        // ClientCallFailed or the caught exception.
        if (ok && call.State is CallState.Dialing or CallState.Ringing && !call.LocalHangup)
            OnConnected(call);
        else
            EndCall(call, call.LocalHangup ? "Вызов отменён" : call.FailReason ?? "Вызов не состоялся");

        return call;
    }

    private void OnIncomingInvite(SipAccountClient client, SIPRequest request)
    {
        var from = request.Header.From;
        // The number falls back from the From user part to its host, then to a fixed placeholder.
        // The name prefers the contact book, then the From display name, then the number.
        var number = from?.FromURI?.User ?? from?.FromURI?.Host ?? "Неизвестный";
        var name = _settings.ContactName(number) ?? (string.IsNullOrWhiteSpace(from?.FromName) ? number : from!.FromName!);

        bool busy;
        lock (_sync)
            busy = _calls.Count(c => c.State != CallState.Ended) >= MaxCalls;

        // Do Not Disturb is checked before the busy limit and answers 480; busy answers 486. In
        // both cases an already-ended Call goes to CallFinished so it can be logged, but it is
        // never listed.
        if (_settings.Behavior.DoNotDisturb)
        {
            client.RespondAsync(request, SIPResponseStatusCodesEnum.TemporarilyUnavailable);
            var missed = new Call(client, incoming: true, number, name) { State = CallState.Ended, EndedAt = DateTime.Now, EndReason = "Отклонён: режим «Не беспокоить»" };
            CallFinished?.Invoke(missed);
            return;
        }

        if (busy)
        {
            client.RespondAsync(request, SIPResponseStatusCodesEnum.BusyHere);
            var missed = new Call(client, incoming: true, number, name) { State = CallState.Ended, EndedAt = DateTime.Now, EndReason = "Отклонён: линия занята" };
            CallFinished?.Invoke(missed);
            return;
        }

        var call = new Call(client, incoming: true, number, name) { Status = "Входящий вызов" };
        bool waiting;
        try
        {
            call.Ua = client.CreateUserAgent();
            WireUserAgent(call);
            call.Uas = call.Ua.AcceptCall(request);
            // A CANCEL from the caller before answering ends the call.
            call.Uas.CallCancelled += (_, _) => EndCall(call, "Звонящий положил трубку");
            // waiting is computed and the call added in one lock, so it reflects the calls present
            // just before this one.
            lock (_sync) { waiting = _calls.Any(c => c.State != CallState.Ended); _calls.Add(call); }
            call.Uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);
        }
        catch (Exception ex)
        {
            // Setup failures are logged and the method returns without raising IncomingCall.
            SipLogger.Note(client.Account.Title, "Incoming call setup failed: " + ex);
            return;
        }

        if (waiting && _settings.Audio.CallWaitingBeep)
            Audio.CallWaitingBeep = true;
        CallsChanged?.Invoke();
        IncomingCall?.Invoke(call, waiting);

        // Auto-answer applies only when no other call exists. The delay is clamped to 0–60 s (90
        // becomes 60), and nothing happens if the call stopped ringing meanwhile.
        if (!waiting && _settings.Behavior.AutoAnswer)
        {
            Task.Delay(TimeSpan.FromSeconds(Math.Clamp(_settings.Behavior.AutoAnswerDelaySeconds, 0, 60))).ContinueWith(_ =>
            {
                if (call.State == CallState.Incoming)
                    _ = AnswerAsync(call, WaitingAction.HoldCurrent);
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// With HangupCurrent every other unfinished, non-ringing call is hung up. Otherwise outgoing
    /// attempts still dialling or ringing are cancelled, connected calls are held, and calls on
    /// hold stay held.
    /// </summary>
    public async Task AnswerAsync(Call call, WaitingAction action = WaitingAction.HoldCurrent)
    {
        if (call.State != CallState.Incoming || call.Ua is null || call.Uas is null) return;

        foreach (var other in Calls.Where(c => c != call && c.State != CallState.Incoming && c.State != CallState.Ended))
        {
            if (action == WaitingAction.HangupCurrent || other.State is CallState.Dialing or CallState.Ringing)
                Hangup(other);
            else if (other.State == CallState.Connected)
                Hold(other);
        }

        call.Status = "Соединение…";
        try
        {
            // Same media setup as DialAsync; a failure ends the call before the INVITE is
            // answered.
            call.Endpoint = new CallAudioEndPoint(Audio, EnabledCodecs());
            call.Media = CreateMedia(call);
            Audio.Acquire();
            call.AudioAcquired = true;
        }
        catch (Exception ex)
        {
            EndCall(call, ex.Message);
            return;
        }

        // Recomputes the beep now that other calls may have been held or hung up.
        UpdateWaitingBeep();
        CallsChanged?.Invoke();

        bool ok;
        try
        {
            // An empty or unparsable PublicIp leaves publicIp null, and that null is passed to
            // Answer.
            IPAddress.TryParse(_settings.Network.PublicIp, out var publicIp);
            ok = await call.Ua.Answer(call.Uas, call.Media!, null, publicIp);
        }
        catch (Exception ex)
        {
            call.FailReason = ex.Message;
            ok = false;
        }

        // State is rechecked because the caller may have cancelled while Answer was pending;
        // EndCall has then already run, and the second EndCall returns at its Ended check.
        if (ok && call.State == CallState.Incoming)
        {
            call.Direction = CallDirection.Incoming;
            OnConnected(call);
        }
        else
        {
            EndCall(call, call.FailReason ?? "Не удалось принять вызов");
        }
    }

    /// <summary>
    /// Answers 486 Busy Here after setting LocalHangup and Rejected. A failed response is ignored
    /// so the call is still ended locally.
    /// </summary>
    public void Reject(Call call)
    {
        if (call.State != CallState.Incoming) return;
        call.LocalHangup = true;
        call.Rejected = true;
        try { call.Uas?.Reject(SIPResponseStatusCodesEnum.BusyHere, null); } catch { }
        EndCall(call, "Отклонён");
    }

    /// <summary>
    /// LocalHangup is set before signalling so the OnCallHungup handler does not end the call with
    /// the remote-hangup reason. Unanswered outgoing calls get CANCEL and others BYE; the reason is
    /// chosen before EndCall changes the state.
    /// </summary>
    public void Hangup(Call call)
    {
        if (call.State == CallState.Ended) return;
        if (call.State == CallState.Incoming) { Reject(call); return; }

        call.LocalHangup = true;
        try
        {
            if (call.State is CallState.Dialing or CallState.Ringing)
                call.Ua?.Cancel();
            else
                call.Ua?.Hangup();
        }
        catch { }
        EndCall(call, call.State is CallState.Dialing or CallState.Ringing ? "Вызов отменён" : "Вызов завершён");
    }

    /// <summary>
    /// Iterates the snapshot from Calls, since each Hangup removes its call from the list.
    /// </summary>
    public void HangupAll()
    {
        foreach (var call in Calls)
            Hangup(call);
    }

    /// <summary>
    /// Only a connected call with a user agent is held. A failed hold request is ignored, the local
    /// state still becomes OnHold, and the hub goes silent if this call was audible.
    /// </summary>
    public void Hold(Call call)
    {
        if (call.State != CallState.Connected || call.Ua is null) return;
        try { call.Ua.PutOnHold(); } catch { }
        call.State = CallState.OnHold;
        call.Status = "На удержании";
        if (Audio.Active == call.Endpoint)
            Audio.Active = null;
        CallsChanged?.Invoke();
    }

    /// <summary>
    /// Other connected calls are held first, keeping at most one call connected, then this call
    /// becomes the audible endpoint.
    /// </summary>
    public void Resume(Call call)
    {
        if (call.State != CallState.OnHold || call.Ua is null) return;
        foreach (var other in Calls.Where(c => c != call && c.State == CallState.Connected))
            Hold(other);
        try { call.Ua.TakeOffHold(); } catch { }
        call.State = CallState.Connected;
        call.Status = "";
        Audio.Active = call.Endpoint;
        CallsChanged?.Invoke();
    }

    public void ToggleHold(Call call)
    {
        if (call.State == CallState.Connected) Hold(call);
        else if (call.State == CallState.OnHold) Resume(call);
    }

    /// <summary>
    /// Blind transfer with a 10 s timeout using the account's credentials. On success our leg is
    /// hung up and ended with the target in the reason; on failure the call stays up with a status
    /// message.
    /// </summary>
    public async Task<bool> TransferAsync(Call call, string target)
    {
        if (!call.IsLive || call.Ua is null) return false;
        var number = NumberRules.Rewrite(NumberRules.Clean(target), _settings.Behavior.NumberRewrites);
        if (number.Length == 0) return false;

        call.Status = "Перевод на " + number + "…";
        CallsChanged?.Invoke();
        bool ok;
        try
        {
            var destination = SIPURI.ParseSIPURIRelaxed(call.Client.BuildDestination(number));
            ok = await call.Ua.BlindTransfer(destination, TimeSpan.FromSeconds(10), CancellationToken.None,
                null, call.Account.EffectiveAuthUsername, call.Account.Password);
        }
        catch { ok = false; }

        if (ok)
        {
            call.LocalHangup = true;
            try { call.Ua.Hangup(); } catch { }
            EndCall(call, "Переведён на " + number);
        }
        else
        {
            call.Status = "Перевод не удался";
            CallsChanged?.Invoke();
        }
        return ok;
    }

    public async Task SendDtmfAsync(char key)
    {
        var call = ActiveCall;
        if (call?.State != CallState.Connected || call.Ua is null) return;
        // Keys map to telephone-event codes: digits to 0–9, * to 10, # to 11, A–D to 12–15; 'C'
        // gives 12 + 2 = 14. Anything else, including lowercase letters, is ignored.
        byte? digit = key is >= '0' and <= '9' ? (byte)(key - '0')
                    : key == '*' ? (byte)10
                    : key == '#' ? (byte)11
                    : key is >= 'A' and <= 'D' ? (byte)(12 + key - 'A')
                    : null;
        if (digit is null) return;

        // The key is recorded before sending, so the UI shows it even if sending fails.
        call.DtmfSent += key;
        CallsChanged?.Invoke();
        try { await call.Ua.SendDtmf(digit.Value); } catch { }
    }

    public void ToggleMute()
    {
        // Mute lives on the shared hub, so it applies to whichever call is audible, not to one
        // call.
        Audio.Muted = !Audio.Muted;
        CallsChanged?.Invoke();
    }

    public void StartRecording(Call call)
    {
        // Recording needs an endpoint, a live call and no attached recorder.
        if (call.Endpoint is null || call.Endpoint.Recorder is not null || !call.IsLive) return;
        var rec = _settings.Recording;
        var fileName = CallRecorder.BuildFileName(rec.FileNameTemplate, call.StartedAt, call.Account.Username, call.IsIncoming ? "in" : "out", call.Number);
        // Files go into a year-month subfolder named after the call's start time.
        var folder = Path.Combine(rec.EffectiveFolder, call.StartedAt.ToString("yyyy-MM"));
        try
        {
            var path = Path.Combine(folder, fileName);
            // If this call already produced a file that still exists, a _HHmmss suffix with .wav
            // is used so a restarted recording does not overwrite it.
            if (call.RecordingPath is not null && File.Exists(call.RecordingPath))
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName) + $"_{DateTime.Now:HHmmss}.wav");
            call.Endpoint.Recorder = new CallRecorder(path, rec.Stereo);
            call.RecordingPath = path;
        }
        catch (Exception ex)
        {
            // A failure to create the recorder only shows in the status; the call continues
            // unrecorded.
            call.Status = "Запись недоступна: " + ex.Message;
        }
        CallsChanged?.Invoke();
    }

    public void StopRecording(Call call)
    {
        var recorder = call.Endpoint?.Recorder;
        if (recorder is null) return;
        // The recorder is detached from the endpoint before disposal, so the endpoint never holds
        // a disposed recorder.
        call.Endpoint!.Recorder = null;
        recorder.Dispose();
        CallsChanged?.Invoke();
    }

    public void ToggleRecording(Call call)
    {
        if (call.IsRecording) StopRecording(call); else StartRecording(call);
    }

    // ---------- internals ----------

    private List<string> EnabledCodecs() => _settings.Codecs.Where(c => c.Enabled).Select(c => c.Name).ToList();

    /// <summary>
    /// Binds to the account's address unless it is the any-address, and maps the SRTP setting to
    /// SDES best effort, SDES required or plain RTP.
    /// </summary>
    private VoIPMediaSession CreateMedia(Call call)
    {
        var net = _settings.Network;
        var config = new VoIPMediaSessionConfig
        {
            MediaEndPoint = call.Endpoint!.ToMediaEndPoints(),
            BindAddress = call.Client.BindAddress.Equals(IPAddress.Any) ? null : call.Client.BindAddress,
            RtpSecureMediaOption = net.Srtp switch
            {
                SrtpMode.BestEffort => RtpSecureMediaOptionEnum.SdpSDesBestEffort,
                SrtpMode.Required => RtpSecureMediaOptionEnum.SdpSDesRequired,
                _ => RtpSecureMediaOptionEnum.RtpAvp,
            }
        };
        // A port range is applied only when it is valid: 10000–20000 is used, while a zero start
        // or 10000–10000 is ignored.
        if (net.RtpPortStart > 0 && net.RtpPortEnd > net.RtpPortStart)
            config.RtpPortRange = new SIPSorcery.Sys.PortRange(net.RtpPortStart, net.RtpPortEnd);

        var media = new VoIPMediaSession(config);
        media.AcceptRtpFromAny = true;   // RTP source-port symmetry
        // The first negotiated format names the codec shown for the call; audio packets' sequence
        // numbers feed call.TrackRtp.
        media.OnAudioFormatsNegotiated += formats =>
        {
            call.LastCodec = formats.FirstOrDefault().FormatName ?? "";
            CallsChanged?.Invoke();
        };
        media.OnRtpPacketReceived += (_, mediaType, packet) =>
        {
            if (mediaType == SDPMediaTypesEnum.audio) call.TrackRtp(packet.Header.SequenceNumber);
        };
        return media;
    }

    private void WireUserAgent(Call call)
    {
        // Handlers capture the call and may fire after it ended, which is why the ringing handler
        // checks state and EndCall ignores repeats.
        var ua = call.Ua!;
        ua.ClientCallTrying += (_, resp) =>
        {
            // 183 Session Progress with SDP = early media
            if (resp.Status == SIPResponseStatusCodesEnum.SessionProgress && !string.IsNullOrEmpty(resp.Body))
                StartEarlyMedia(call);
        };
        ua.ClientCallRinging += (_, resp) =>
        {
            if (call.State is not (CallState.Dialing or CallState.Ringing)) return;
            call.State = CallState.Ringing;
            call.Status = "Идёт вызов…";
            // A 180 with SDP counts as early media. Without SDP, local ringback plays only if this
            // call is audible and no early media has started.
            if (!string.IsNullOrEmpty(resp.Body))
                StartEarlyMedia(call);
            else if (!call.EarlyMedia && Audio.Active == call.Endpoint)
                Audio.PlayTone(ToneKind.Ringback);
            CallsChanged?.Invoke();
        };
        // FailReason is read by DialAsync after Call returns.
        ua.ClientCallFailed += (_, error, resp) => call.FailReason = SipAccountClient.Describe(error, resp);
        ua.OnCallHungup += _ =>
        {
            // Skipped for local hangups, which end the call themselves.
            if (!call.LocalHangup) EndCall(call, "Собеседник завершил вызов");
        };
        ua.ServerCallCancelled += (_, _) => EndCall(call, "Звонящий положил трубку");
        ua.RemotePutOnHold += () =>
        {
            call.RemoteHold = true;
            call.Status = "Собеседник поставил вас на удержание";
            CallsChanged?.Invoke();
        };
        ua.RemoteTookOffHold += () =>
        {
            call.RemoteHold = false;
            call.Status = "";
            CallsChanged?.Invoke();
        };
    }

    private void StartEarlyMedia(Call call)
    {
        // Once set, later 180 responses no longer start local ringback, because the far end
        // supplies the audio.
        call.EarlyMedia = true;
        if (Audio.Active == call.Endpoint)
            Audio.StopTone();
    }

    private void OnConnected(Call call)
    {
        // Auto-recording, when enabled for this call's direction, starts before listeners are
        // notified.
        call.State = CallState.Connected;
        call.ConnectedAt = DateTime.Now;
        call.Answered = true;
        call.Status = "";
        Audio.StopTone();
        Audio.Active = call.Endpoint;
        UpdateWaitingBeep();

        var rec = _settings.Recording;
        if (rec.AutoRecord && (call.IsIncoming ? rec.RecordIncoming : rec.RecordOutgoing))
            StartRecording(call);

        CallsChanged?.Invoke();
    }

    private void UpdateWaitingBeep()
    {
        // The beep sounds only when it is enabled, some call is still ringing in and some live
        // call exists.
        lock (_sync)
            Audio.CallWaitingBeep = _settings.Audio.CallWaitingBeep
                && _calls.Any(c => c.State == CallState.Incoming)
                && _calls.Any(c => c.IsLive);
    }

    private void EndCall(Call? call, string reason)
    {
        if (call is null) return;
        lock (_sync)
        {
            // The Ended check under the lock lets cancel, hangup and failure paths all call
            // EndCall; only the first one tears down.
            if (call.State == CallState.Ended) return;
            call.State = CallState.Ended;
            call.EndedAt = DateTime.Now;
            call.EndReason = reason;
            call.LastCodec = call.Codec;
            _calls.Remove(call);
        }

        if (Audio.Active == call.Endpoint)
        {
            Audio.StopTone();
            Audio.Active = null;
        }

        var recorder = call.Endpoint?.Recorder;
        if (recorder is not null)
        {
            call.Endpoint!.Recorder = null;
            recorder.Dispose();
        }

        try { call.Media?.Close(reason); } catch { }
        // Paired with Acquire in DialAsync and AnswerAsync; the flag is cleared after release.
        if (call.AudioAcquired)
            Audio.Release();
        call.AudioAcquired = false;
        var ua = call.Ua;
        // Дать SIP-транзакции отзвучать (в т.ч. ответу на собственный CANCEL) до освобождения UA.
        _ = Task.Delay(5000).ContinueWith(_ => { try { ua?.Dispose(); } catch { } }, TaskScheduler.Default);
        UpdateWaitingBeep();
        CallFinished?.Invoke(call);
        CallsChanged?.Invoke();

        List<Guid> pending;
        lock (_sync)
        {
            // Pending accounts are taken only when no listed call uses them. Blanking their
            // signatures makes ApplySettingsAsync see them as changed and rebuild their clients.
            pending = _pendingRestart.Where(id => _calls.All(c => c.Account.Id != id)).ToList();
            foreach (var id in pending) _pendingRestart.Remove(id);
        }
        if (pending.Count > 0)
        {
            var s = _settings;
            lock (_sync) foreach (var id in pending) _signatures[id] = "";  // force restart
            _ = ApplySettingsAsync(s);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so a network change arriving now is ignored; calls are hung up before clients
        // stop, and the audio hub is disposed last.
        _disposed = true;
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        HangupAll();
        foreach (var client in Clients)
            await client.StopAsync(true);
        Audio.Dispose();
    }
}
