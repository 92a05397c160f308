using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>Registers one address-of-record with a registrar and keeps it registered (RFC 3261 §10).</summary>
public class SIPRegistrationUserAgent
{
    public SIPRegistrationUserAgent(SIPTransport sipTransport, SIPEndPoint? outboundProxy, SIPURI sipAccountAOR,
        string authUsername, string password, string? realm, string registrarHost, SIPURI contactURI, int expiry)
        => throw new NotSupportedException();

    public event Action<SIPURI, SIPResponse?>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string?>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?, string?>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

    public void Start() => throw new NotSupportedException();
    public void Stop(bool sendZeroExpiryRegister = true) => throw new NotSupportedException();
}

/// <summary>The server side of an incoming INVITE before it is answered.</summary>
public class SIPServerUserAgent
{
    public event Action<SIPServerUserAgent, SIPRequest?>? CallCancelled;

    public void Progress(SIPResponseStatusCodesEnum progressStatus, string? reasonPhrase, string[]? customHeaders, string? progressContentType, string? progressBody)
        => throw new NotSupportedException();
    public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase) => throw new NotSupportedException();
}

/// <summary>One call leg: places or answers a call and runs its dialog (RFC 3261, 3515, 3892).</summary>
public class SIPUserAgent : IDisposable
{
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool isAutoAnswer = false) => throw new NotSupportedException();

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, string?, SIPResponse?>? ClientCallFailed;
    public event Action<SIPUserAgent>? OnCallHungup;
    public event Action<SIPServerUserAgent, SIPRequest?>? ServerCallCancelled;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;

    public Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession) => throw new NotSupportedException();
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest) => throw new NotSupportedException();
    public Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession, string[]? customHeaders, IPAddress? publicIpAddress)
        => throw new NotSupportedException();
    public void Cancel() => throw new NotSupportedException();
    public void Hangup() => throw new NotSupportedException();
    public void PutOnHold() => throw new NotSupportedException();
    public void TakeOffHold() => throw new NotSupportedException();
    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[]? customHeaders, string username, string password)
        => throw new NotSupportedException();
    public Task SendDtmf(byte key) => throw new NotSupportedException();
    public void Dispose() { }
}
