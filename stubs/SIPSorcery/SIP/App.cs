// Stand-in for the SIPSorcery library (not served by any registry here): only the types and
// members that AlterPhone's core calls, written from those callers and RFC 3261, RFC 2617/7616
// (digest, MD5), RFC 3515/3892 (REFER) and RFC 3665 (call flows).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>Builds requests and answers digest challenges for the user agents.</summary>
internal static class SIPClient
{
    internal static SIPRequest NewRequest(string method, string ruri, SIPEndPoint local, SIPFromHeader from, SIPFromHeader to, string callId, int cseq, IEnumerable<string> routes)
    {
        var req = new SIPRequest(method, ruri) { Header = { From = from, To = new SIPToHeader(to) } };
        var h = req.Header;
        h.Fields.Add(new("Via", $"SIP/2.0/{local.Protocol.ToString().ToUpperInvariant()} {local.Address}:{local.Port};rport;branch={SIPHeader.NewBranch()}"));
        foreach (var r in routes) h.Fields.Add(new("Route", r));
        h["Call-ID"] = callId;
        h["CSeq"] = $"{cseq} {method}";
        h["Max-Forwards"] = "70";
        h["User-Agent"] = "AlterPhone";
        return req;
    }

    private static string Md5(string s) =>
        string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));

    /// <summary>
    /// Answers a 401/407 challenge (RFC 2617, MD5, qop=auth when offered): the request gets its
    /// Authorization header, a new branch and the next CSeq. False when there is no challenge to answer.
    /// </summary>
    internal static bool Authorize(SIPRequest req, SIPResponse challenge, string? user, string? password)
    {
        bool proxy = challenge.StatusCode == 407;
        var hdr = challenge.Header[proxy ? "Proxy-Authenticate" : "WWW-Authenticate"];
        if (user is null || hdr is null || challenge.StatusCode is not (401 or 407)) return false;
        string P(string n) => Regex.Match(hdr, $@"\b{n}\s*=\s*(?:""([^""]*)""|([^,\s]*))", RegexOptions.IgnoreCase) is { Success: true } m
            ? m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value : "";
        string realm = P("realm"), nonce = P("nonce"), opaque = P("opaque");
        bool qop = P("qop").Split(',').Any(q => q.Trim() == "auth");
        string ha1 = Md5($"{user}:{realm}:{password}"), ha2 = Md5($"{req.MethodName}:{req.URI}");
        string cnonce = SIPHeader.NewTag();
        string response = qop ? Md5($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}") : Md5($"{ha1}:{nonce}:{ha2}");
        req.Header[proxy ? "Proxy-Authorization" : "Authorization"] =
            $"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{req.URI}\", response=\"{response}\", algorithm=MD5"
            + (qop ? $", qop=auth, nc=00000001, cnonce=\"{cnonce}\"" : "") + (opaque.Length > 0 ? $", opaque=\"{opaque}\"" : "");
        Renew(req, req.Header.CSeq + 1);
        return true;
    }

    /// <summary>A new transaction for the same request: fresh branch, given CSeq.</summary>
    internal static void Renew(SIPRequest req, int cseq)
    {
        var via = req.Header.List("Via")[0];
        req.Header["Via"] = Regex.Replace(via, @"branch=[^;,\s]+", "branch=" + SIPHeader.NewBranch());
        req.Header["CSeq"] = $"{cseq} {req.MethodName}";
    }

    /// <summary>Sends a request, answering one digest challenge with the credentials.</summary>
    internal static async Task<SIPResponse?> SendAuthAsync(SIPTransport transport, SIPRequest req, SIPEndPoint dst, string? user, string? password,
        Action<SIPResponse>? provisional = null, Action<SIPTransport.ClientTx>? created = null, Action<SIPResponse>? challenged = null)
    {
        var resp = await transport.SendRequestAsync(req, dst, provisional, created);
        if (user is null && transport.Credentials is { } account) (user, password) = account;
        if (resp is not null && Authorize(req, resp, user, password))
        {
            challenged?.Invoke(resp);
            resp = await transport.SendRequestAsync(req, dst, provisional, created);
        }
        return resp;
    }

    internal static string Contact(string user, SIPEndPoint local) =>
        $"<sip:{user}@{local.Address}:{local.Port}{(local.Protocol == SIPProtocolsEnum.udp ? "" : ";transport=" + local.Protocol)}>";
}

/// <summary>Registers one address-of-record with a registrar and keeps it registered (RFC 3261 §10).</summary>
public class SIPRegistrationUserAgent
{
    private const int RetryMs = 30000;
    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private readonly SIPURI _aor;
    private readonly string _user, _password, _registrarHost;
    private readonly SIPURI _contact;
    private int _expiry;
    private readonly string _callId = Guid.NewGuid().ToString("N");
    private readonly string _tag = SIPHeader.NewTag();
    private int _cseq;
    private bool _registered;
    private SIPResponse? _challenge;
    private readonly CancellationTokenSource _stop = new();

    public SIPRegistrationUserAgent(SIPTransport sipTransport, SIPEndPoint? outboundProxy, SIPURI sipAccountAOR,
        string authUsername, string password, string? realm, string registrarHost, SIPURI contactURI, int expiry)
    {
        _transport = sipTransport;
        _transport.Credentials = (authUsername, password);
        _outboundProxy = outboundProxy;
        _aor = sipAccountAOR;
        _user = authUsername;
        _password = password;
        _registrarHost = registrarHost;
        _contact = contactURI;
        _expiry = expiry;
    }

    public event Action<SIPURI, SIPResponse?>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string?>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?, string?>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

    public void Start() => Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            int next = await RegisterAsync(_expiry);
            if (next < 0) return;
            try { await Task.Delay(next, _stop.Token); } catch (OperationCanceledException) { return; }
        }
    });

    /// <summary>One REGISTER exchange; gives the delay before the next one, or -1 to stop.</summary>
    private async Task<int> RegisterAsync(int expires)
    {
        SIPResponse? resp;
        SIPURI contact;
        try
        {
            var ruri = new SIPURI("", _registrarHost, "", _contact.Scheme, SIPProtocolsEnum.udp);
            var dst = _outboundProxy ?? await SIPTransport.ResolveAsync(ruri, _transport.DefaultProtocol);
            var local = await _transport.LocalFor(dst);
            contact = new SIPURI(_contact.User, $"{local.Address}:{local.Port}", _contact.Params, _contact.Scheme, SIPProtocolsEnum.udp);
            var aor = new SIPFromHeader(null, _aor, null);
            var req = SIPClient.NewRequest("REGISTER", ruri.ToString(), local, new SIPFromHeader(null, _aor, _tag), aor, _callId, ++_cseq, []);
            req.Header["Contact"] = $"<{contact}>;expires={expires}";
            req.Header["Expires"] = expires.ToString();
            // The last challenge is answered up front (§22.3), so a refresh or the unregister
            // on Stop takes one round trip.
            if (_challenge is not null) SIPClient.Authorize(req, _challenge, _user, _password);
            resp = await SIPClient.SendAuthAsync(_transport, req, dst, _user, _password, null, null, c => _challenge = c);
            _cseq = req.Header.CSeq;
        }
        catch (Exception ex)
        {
            if (expires == 0 || _stop.IsCancellationRequested) return -1;
            RegistrationTemporaryFailure?.Invoke(_aor, null, ex.Message);
            return RetryMs;
        }
        if (expires == 0 || _stop.IsCancellationRequested) return -1;

        if (resp is null)
        {
            RegistrationTemporaryFailure?.Invoke(_aor, null, "Registration request timed out");
            return RetryMs;
        }
        if (resp.Status == SIPResponseStatusCodesEnum.IntervalTooBrief && int.TryParse(resp.Header["Min-Expires"], out var min) && min > _expiry)
        {
            _expiry = min;
            return 0;
        }
        if (resp.StatusCode is >= 200 and < 300)
        {
            // The registrar lists the bindings it keeps; ours missing means it dropped us.
            var bindings = resp.Header.List("Contact");
            var ours = bindings.FirstOrDefault(c => c.Contains(contact.Host));
            if (bindings.Count > 0 && ours is null)
            {
                _registered = false;
                RegistrationRemoved?.Invoke(_aor, resp);
                return RetryMs;
            }
            var granted = Regex.Match(ours ?? "", @";\s*expires=(\d+)", RegexOptions.IgnoreCase) is { Success: true } m ? int.Parse(m.Groups[1].Value)
                : int.TryParse(resp.Header["Expires"], out var e) ? e : expires;
            _registered = true;
            RegistrationSuccessful?.Invoke(_aor, resp);
            return Math.Max(5, granted - 10) * 1000;
        }
        _registered = false;
        if (resp.StatusCode >= 500 || resp.StatusCode is 408 or 480)
        {
            RegistrationTemporaryFailure?.Invoke(_aor, resp, resp.ReasonPhrase);
            return RetryMs;
        }
        RegistrationFailed?.Invoke(_aor, resp, resp.ReasonPhrase);
        return -1;
    }

    public void Stop(bool sendZeroExpiryRegister = true)
    {
        _stop.Cancel();
        if (sendZeroExpiryRegister && _registered)
            _ = RegisterAsync(0);
    }
}

/// <summary>The server side of an incoming INVITE before it is answered.</summary>
public class SIPServerUserAgent
{
    private readonly SIPTransport _transport;
    private readonly string _toTag = SIPHeader.NewTag();

    internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
    {
        _transport = transport;
        Invite = invite;
    }

    internal SIPRequest Invite { get; }
    internal bool IsCancelled { get; private set; }
    internal bool IsFinal { get; private set; }

    public event Action<SIPServerUserAgent, SIPRequest?>? CallCancelled;

    internal SIPResponse Response(SIPResponseStatusCodesEnum status, string? reasonPhrase = null)
    {
        var resp = SIPResponse.GetResponse(Invite, status, reasonPhrase);
        if (status != SIPResponseStatusCodesEnum.Trying) resp.Header.To!.ToTag = _toTag;
        IsFinal |= (int)status >= 200;
        return resp;
    }

    /// <summary>The caller gave up (CANCEL): 487 to the INVITE, then the events.</summary>
    internal void Cancel(SIPUserAgent ua)
    {
        IsCancelled = true;
        _ = _transport.SendResponseAsync(Response(SIPResponseStatusCodesEnum.RequestTerminated));
        CallCancelled?.Invoke(this, null);
        ua.RaiseServerCallCancelled(this);
    }

    /// <summary>
    /// The custom headers, content type and body passed here are ignored in this stub, so the
    /// provisional response never carries early-media SDP or extra headers; the library's Progress
    /// puts them into the response it sends.
    /// </summary>
    public void Progress(SIPResponseStatusCodesEnum progressStatus, string? reasonPhrase, string[]? customHeaders, string? progressContentType, string? progressBody)
        => _ = _transport.SendResponseAsync(Response(progressStatus, reasonPhrase));

    public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase)
        => _ = _transport.SendResponseAsync(Response(failureStatus, reasonPhrase));
}

/// <summary>One call leg: places or answers a call and runs its dialog (RFC 3261, 3515, 3892).</summary>
public class SIPUserAgent : IDisposable
{
    /// <summary>RFC 3261 §12 dialog state, as seen from this side.</summary>
    private sealed class Dialog
    {
        public string CallId = "";
        public SIPFromHeader Local = null!;
        public SIPFromHeader Remote = null!;
        public string RemoteTarget = "";
        public List<string> RouteSet = [];
        public int LocalCSeq;
    }

    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private VoIPMediaSession? _media;
    private IPAddress? _mediaAddress;
    private string? _user, _password;
    private Dialog? _dialog;
    /// <summary>The outgoing INVITE still waiting for its final answer, for CANCEL.</summary>
    private SIPRequest? _pendingInvite;
    private SIPEndPoint? _pendingDst;
    private bool _gotProvisional, _cancelled;
    private TaskCompletionSource<bool>? _transfer;

    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool isAutoAnswer = false)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
    }

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, string?, SIPResponse?>? ClientCallFailed;
    public event Action<SIPUserAgent>? OnCallHungup;
    public event Action<SIPServerUserAgent, SIPRequest?>? ServerCallCancelled;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;

    internal void RaiseServerCallCancelled(SIPServerUserAgent uas) => ServerCallCancelled?.Invoke(uas, null);

    private async Task<SIPEndPoint> DestinationAsync(Dialog d) =>
        _outboundProxy ?? await SIPTransport.ResolveAsync(SIPURI.ParseSIPURIRelaxed(d.RouteSet.Count > 0 ? d.RouteSet[0] : d.RemoteTarget), _transport.DefaultProtocol);

    /// <summary>A request inside the dialog, with its destination (§12.2.1.1).</summary>
    private async Task<(SIPRequest, SIPEndPoint, SIPEndPoint)> InDialogAsync(Dialog d, string method, int? cseq = null)
    {
        var dst = await DestinationAsync(d);
        var local = await _transport.LocalFor(dst);
        var req = SIPClient.NewRequest(method, d.RemoteTarget, local, d.Local, d.Remote, d.CallId, cseq ?? ++d.LocalCSeq, d.RouteSet);
        if (method != "ACK") req.Header["Contact"] = SIPClient.Contact(d.Local.FromURI!.User, local);
        return (req, dst, local);
    }

    private async Task<SIPResponse?> SendInDialogAsync(Dialog d, string method, Action<SIPRequest>? fill = null)
    {
        var (req, dst, _) = await InDialogAsync(d, method);
        fill?.Invoke(req);
        var resp = await SIPClient.SendAuthAsync(_transport, req, dst, _user, _password);
        d.LocalCSeq = req.Header.CSeq;
        return resp;
    }

    public async Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession)
    {
        _media = mediaSession;
        _user = descriptor.AuthUsername;
        _password = descriptor.Password;
        var from = SIPFromHeader.Parse(descriptor.From);
        from.FromTag = SIPHeader.NewTag();
        var (ok, _) = await InviteAsync(descriptor.Uri, from, SIPFromHeader.Parse(descriptor.To), true);
        return ok;
    }

    /// <summary>
    /// Sends an INVITE with an offer from the media session; on 2xx ACKs, applies the answer,
    /// starts the media and makes this the current dialog (§13.2, §17.1.1).
    /// </summary>
    private async Task<(bool, SIPResponse?)> InviteAsync(string uri, SIPFromHeader from, SIPFromHeader to, bool raise)
    {
        SIPResponse? resp;
        SIPRequest req;
        SIPTransport.ClientTx? tx = null;
        try
        {
            var dst = _outboundProxy ?? await SIPTransport.ResolveAsync(SIPURI.ParseSIPURIRelaxed(uri), _transport.DefaultProtocol);
            var local = await _transport.LocalFor(dst);
            req = SIPClient.NewRequest("INVITE", uri, local, from, to, Guid.NewGuid().ToString("N"), 1, []);
            req.Header["Contact"] = SIPClient.Contact(from.FromURI!.User, local);
            req.Header["Allow"] = "INVITE, ACK, CANCEL, BYE, REFER, NOTIFY, OPTIONS";
            req.Header["Content-Type"] = "application/sdp";
            req.Body = _media!.CreateOffer(_mediaAddress ??= local.Address);
            _transport.Dialogs[req.Header.CallId] = this;
            (_pendingInvite, _pendingDst, _gotProvisional, _cancelled) = (req, dst, false, false);
            resp = await SIPClient.SendAuthAsync(_transport, req, dst, _user, _password, p =>
            {
                _gotProvisional = true;
                if (!raise) return;
                if (p.Status == SIPResponseStatusCodesEnum.Ringing) ClientCallRinging?.Invoke(this, p);
                else ClientCallTrying?.Invoke(this, p);
            }, t => tx = t);
        }
        catch (Exception ex)
        {
            _pendingInvite = null;
            if (raise) ClientCallFailed?.Invoke(this, ex.Message, null);
            return (false, null);
        }
        _pendingInvite = null;
        if (resp is null || resp.StatusCode >= 300)
        {
            if (raise) ClientCallFailed?.Invoke(this, resp is null ? "Call request timed out" : null, resp);
            return (false, resp);
        }

        var d = new Dialog
        {
            CallId = req.Header.CallId,
            Local = from,
            Remote = resp.Header.To!,
            RemoteTarget = resp.Header.ContactUri ?? uri,
            RouteSet = resp.Header.List("Record-Route").AsEnumerable().Reverse().ToList(),
            LocalCSeq = req.Header.CSeq,
        };
        await AckAsync(d, tx!);
        if (_cancelled || !_media.SetRemoteAnswer(resp.Body ?? ""))
        {
            _ = SendInDialogAsync(d, "BYE");
            if (raise && !_cancelled) ClientCallFailed?.Invoke(this, "Remote SDP answer not acceptable", resp);
            return (false, resp);
        }
        _dialog = d;
        await _media.Start();
        return (true, resp);
    }

    /// <summary>ACK for a 2xx: its own transaction-less request, repeated when the 2xx is.</summary>
    private async Task AckAsync(Dialog d, SIPTransport.ClientTx tx)
    {
        var (ack, dst, _) = await InDialogAsync(d, "ACK", d.LocalCSeq);
        (tx.Ack, tx.AckTo) = (ack, dst);
        await _transport.SendAsync(ack, dst);
    }

    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        var uas = new SIPServerUserAgent(_transport, inviteRequest);
        _transport.Dialogs[inviteRequest.Header.CallId] = this;
        if (_transport.FindServerTx(inviteRequest) is { } tx)
            tx.Cancelled = () => uas.Cancel(this);
        return uas;
    }

    /// <summary>
    /// The customHeaders argument is ignored in this stub, so the 200 OK carries only the headers
    /// set below; the library adds the given custom headers to the answer.
    /// </summary>
    public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession, string[]? customHeaders, IPAddress? publicIpAddress)
    {
        if (uas.IsCancelled || uas.IsFinal) return false;
        _media = mediaSession;
        var invite = uas.Invite;
        var local = await _transport.LocalFor(invite.RemoteEndPoint!);
        _mediaAddress = publicIpAddress ?? local.Address;
        var answer = mediaSession.CreateAnswer(invite.Body ?? "", _mediaAddress);
        if (answer is null)
        {
            uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
            return false;
        }
        var resp = uas.Response(SIPResponseStatusCodesEnum.Ok);
        resp.Header["Contact"] = SIPClient.Contact(resp.Header.To!.FromURI!.User, local);
        resp.Header["Allow"] = "INVITE, ACK, CANCEL, BYE, REFER, NOTIFY, OPTIONS";
        resp.Header["Content-Type"] = "application/sdp";
        resp.Body = answer;
        _dialog = new Dialog
        {
            CallId = invite.Header.CallId,
            Local = resp.Header.To!,
            Remote = invite.Header.From!,
            RemoteTarget = invite.Header.ContactUri ?? invite.Header.From!.FromURI!.ToString(),
            RouteSet = invite.Header.List("Record-Route"),
            LocalCSeq = 1,
        };
        await _transport.SendResponseAsync(resp);
        await mediaSession.Start();
        return true;
    }

    public void Cancel()
    {
        if (_pendingInvite is not { } invite) return;
        _cancelled = true;
        _ = Task.Run(async () =>
        {
            // A CANCEL may only follow a provisional answer (§9.1).
            for (int i = 0; i < 100 && !_gotProvisional && _pendingInvite == invite; i++) await Task.Delay(50);
            if (_pendingInvite == invite)
                await _transport.SendRequestAsync(invite.CreateAckOrCancel("CANCEL", null), _pendingDst!);
        });
    }

    /// <summary>
    /// Only a BYE is sent here, and the media session is left running; the library's Hangup also
    /// ends the call locally and closes the media session.
    /// </summary>
    public void Hangup()
    {
        var d = _dialog;
        _dialog = null;
        if (d is not null) _ = SendInDialogAsync(d, "BYE");
    }

    public void PutOnHold() => _ = ReinviteAsync(true);
    public void TakeOffHold() => _ = ReinviteAsync(false);

    /// <summary>re-INVITE with the media session's offer (sendonly while LocalHold).</summary>
    private async Task ReinviteAsync(bool hold)
    {
        if (_dialog is not { } d || _media is null) return;
        _media.LocalHold = hold;
        SIPTransport.ClientTx? tx = null;
        var (req, dst, _) = await InDialogAsync(d, "INVITE");
        req.Header["Content-Type"] = "application/sdp";
        req.Body = _media.CreateOffer(_mediaAddress);
        var resp = await SIPClient.SendAuthAsync(_transport, req, dst, _user, _password, null, t => tx = t);
        d.LocalCSeq = req.Header.CSeq;
        if (resp?.StatusCode is >= 200 and < 300)
        {
            await AckAsync(d, tx!);
            _media.SetRemoteAnswer(resp.Body ?? "");
        }
    }

    /// <summary>
    /// The customHeaders argument is ignored in this stub, so the REFER carries only Refer-To and
    /// Referred-By; the library adds the given custom headers to the REFER it sends.
    /// </summary>
    public async Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[]? customHeaders, string username, string password)
    {
        if (_dialog is not { } d) return false;
        _user ??= username;
        _password ??= password;
        var result = _transfer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var resp = await SendInDialogAsync(d, "REFER", req =>
        {
            req.Header["Refer-To"] = $"<{destination}>";
            req.Header["Referred-By"] = $"<{d.Local.FromURI}>";
        });
        if (resp is null || resp.StatusCode >= 300) return false;
        return await Task.WhenAny(result.Task, Task.Delay(timeout, ct)) == result.Task && result.Task.Result;
    }

    public Task SendDtmf(byte key) => _media?.SendDtmf(key) ?? Task.CompletedTask;

    /// <summary>A request inside one of our dialogs (the transport routes them here by Call-ID).</summary>
    internal async void OnInDialogRequest(SIPRequest req)
    {
        var d = _dialog;
        bool current = d is not null && d.CallId == req.Header.CallId;
        Task Respond(SIPResponseStatusCodesEnum status) => _transport.SendResponseAsync(SIPResponse.GetResponse(req, status, null));
        try
        {
            switch (req.MethodName)
            {
                // A received BYE only clears the dialog and raises OnCallHungup in this stub,
                // leaving the media session open; the library also closes the media session when
                // the remote side hangs up.
                case "BYE":
                    await Respond(SIPResponseStatusCodesEnum.Ok);
                    if (current)
                    {
                        _dialog = null;
                        OnCallHungup?.Invoke(this);
                    }
                    break;
                case "INVITE" when current && _media is not null:
                    bool wasHeld = _media.RemoteHold;
                    var answer = _media.CreateAnswer(req.Body ?? "", _mediaAddress);
                    if (answer is null) { await Respond(SIPResponseStatusCodesEnum.NotAcceptableHere); break; }
                    d!.RemoteTarget = req.Header.ContactUri ?? d.RemoteTarget;
                    var resp = SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null);
                    resp.Header["Contact"] = SIPClient.Contact(d.Local.FromURI!.User, await _transport.LocalFor(req.RemoteEndPoint!));
                    resp.Header["Content-Type"] = "application/sdp";
                    resp.Body = answer;
                    await _transport.SendResponseAsync(resp);
                    if (_media.RemoteHold && !wasHeld) RemotePutOnHold?.Invoke();
                    else if (!_media.RemoteHold && wasHeld) RemoteTookOffHold?.Invoke();
                    break;
                case "REFER" when current && req.Header["Refer-To"] is { } referTo:
                    await Respond(SIPResponseStatusCodesEnum.Accepted);
                    await TransfereeAsync(d!, SIPFromHeader.Parse(referTo).FromURI!);
                    break;
                case "NOTIFY":
                    await Respond(SIPResponseStatusCodesEnum.Ok);
                    // message/sipfrag of the transfer we asked for (RFC 3515 §2.4.5)
                    var m = Regex.Match(req.Body ?? "", @"^SIP/2\.0\s+(\d{3})");
                    if (m.Success && int.Parse(m.Groups[1].Value) >= 200)
                        _transfer?.TrySetResult(int.Parse(m.Groups[1].Value) < 300);
                    break;
                case "INVITE":
                case "REFER":
                    await Respond(SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist);
                    break;
                default:
                    await Respond(SIPResponseStatusCodesEnum.Ok);
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// We are transferred (RFC 3515): INVITE the Refer-To target with the same media session and
    /// report progress to the transferor by NOTIFY; on success the new dialog replaces the old one,
    /// which the transferor then ends.
    /// </summary>
    private async Task TransfereeAsync(Dialog old, SIPURI target)
    {
        await NotifyAsync(old, "SIP/2.0 100 Trying", "active;expires=60");
        var from = new SIPFromHeader(old.Local.FromName, old.Local.FromURI!, SIPHeader.NewTag());
        var (ok, resp) = await InviteAsync(target.ToString(), from, new SIPFromHeader(null, target, null), false);
        await NotifyAsync(old, ok ? "SIP/2.0 200 OK" : $"SIP/2.0 {resp?.StatusCode ?? 503} {resp?.ReasonPhrase ?? "Service Unavailable"}", "terminated;reason=noresource");
    }

    private Task NotifyAsync(Dialog d, string sipfrag, string state) => SendInDialogAsync(d, "NOTIFY", req =>
    {
        req.Header["Event"] = "refer";
        req.Header["Subscription-State"] = state;
        req.Header["Content-Type"] = "message/sipfrag;version=2.0";
        req.Body = sipfrag + "\r\n";
    });

    public void Dispose()
    {
        foreach (var kv in _transport.Dialogs.Where(kv => kv.Value == this).ToList())
            _transport.Dialogs.TryRemove(kv.Key, out _);
    }
}
