using System.Net;

namespace SIPSorcery.SIP;

public enum SIPSchemesEnum { sip, sips, tel }

public enum SIPProtocolsEnum { udp, tcp, tls }

public enum SIPMethodsEnum { NONE, UNKNOWN, REGISTER, INVITE, BYE, ACK, CANCEL, OPTIONS, INFO, NOTIFY, SUBSCRIBE, PUBLISH, PING, REFER, MESSAGE, PRACK, UPDATE }

public enum SIPCallDirection { None, In, Out, Redirect }

public enum SIPResponseStatusCodesEnum
{
    None = 0,
    Trying = 100,
    Ringing = 180,
    SessionProgress = 183,
    Ok = 200,
    Accepted = 202,
    BadRequest = 400,
    Unauthorised = 401,
    Forbidden = 403,
    NotFound = 404,
    MethodNotAllowed = 405,
    ProxyAuthenticationRequired = 407,
    RequestTimeout = 408,
    IntervalTooBrief = 423,
    TemporarilyUnavailable = 480,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    RequestTerminated = 487,
    NotAcceptableHere = 488,
    InternalServerError = 500,
    NotImplemented = 501,
    ServiceUnavailable = 503,
    BusyEverywhere = 600,
    Decline = 603,
}

public class SIPURI
{
    public SIPURI(string user, string host, string? paramsAndHeaders, SIPSchemesEnum scheme, SIPProtocolsEnum protocol) => throw new NotSupportedException();

    public string User { get; set; } = "";
    public string Host { get; set; } = "";

    public static SIPURI ParseSIPURIRelaxed(string uri) => throw new NotSupportedException();
}

public class SIPEndPoint
{
    public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint) => throw new NotSupportedException();

    public IPAddress Address { get; } = IPAddress.None;
    public int Port { get; }
}

public class SIPFromHeader
{
    public SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag) => throw new NotSupportedException();

    public string? FromName { get; set; }
    public SIPURI? FromURI { get; set; }
}

public class SIPToHeader
{
    public string? ToTag { get; set; }
}

public class SIPHeader
{
    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }
}

public class SIPRequest
{
    public SIPMethodsEnum Method { get; }
    public SIPHeader Header { get; } = new();
}

public class SIPResponse
{
    public SIPResponseStatusCodesEnum Status { get; }
    public int StatusCode { get; }
    public string? ReasonPhrase { get; }
    public string? Body { get; }

    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase) => throw new NotSupportedException();
}

/// <summary>What an outgoing call is made of: who calls whom, with which credentials.</summary>
public class SIPCallDescriptor
{
    public SIPCallDescriptor(string username, string password, string uri, string from, string to,
        string? routeSet, List<string>? customHeaders, string authUsername, SIPCallDirection callDirection,
        string contentType, string? content, IPAddress? mangleIPAddress) => throw new NotSupportedException();
}
