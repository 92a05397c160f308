// Stand-in for the SIPSorcery library (not served by any registry here): only the types and
// members that AlterPhone's core calls, written from those callers and RFC 3261.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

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

/// <summary>sip:user@host:port;params?headers (RFC 3261 §19.1). Host keeps the port.</summary>
public class SIPURI
{
    public SIPURI(string user, string host, string? paramsAndHeaders, SIPSchemesEnum scheme, SIPProtocolsEnum protocol)
    {
        User = user;
        Host = host;
        Scheme = scheme;
        Params = paramsAndHeaders ?? "";
        if (protocol != SIPProtocolsEnum.udp && scheme == SIPSchemesEnum.sip && !Params.Contains("transport="))
            Params += ";transport=" + protocol;
    }

    public string User { get; set; } = "";
    public string Host { get; set; } = "";
    internal SIPSchemesEnum Scheme { get; set; }
    /// <summary>";a=b;c" as written after the host.</summary>
    internal string Params { get; set; } = "";

    internal SIPProtocolsEnum? Protocol
    {
        get
        {
            var m = Regex.Match(Params, @";transport=(\w+)", RegexOptions.IgnoreCase);
            if (m.Success && Enum.TryParse<SIPProtocolsEnum>(m.Groups[1].Value.ToLowerInvariant(), out var p)) return p;
            return Scheme == SIPSchemesEnum.sips ? SIPProtocolsEnum.tls : null;
        }
    }

    /// <summary>Accepts "sip:...", "sips:..." and bare "user@host".</summary>
    public static SIPURI ParseSIPURIRelaxed(string uri)
    {
        uri = uri.Trim().Trim('<', '>');
        var scheme = SIPSchemesEnum.sip;
        if (uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) { scheme = SIPSchemesEnum.sips; uri = uri[5..]; }
        else if (uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) uri = uri[4..];
        var at = uri.IndexOf('@');
        var user = at >= 0 ? uri[..at] : "";
        var rest = uri[(at + 1)..];
        var semi = rest.IndexOfAny([';', '?']);
        return new SIPURI(user, semi >= 0 ? rest[..semi] : rest, semi >= 0 ? rest[semi..] : "", scheme, SIPProtocolsEnum.udp);
    }

    public override string ToString() => $"{Scheme}:{(User.Length > 0 ? User + "@" : "")}{Host}{Params}";
}

public class SIPEndPoint
{
    public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint)
    {
        Protocol = protocol;
        Address = endPoint.Address;
        Port = endPoint.Port;
    }

    public IPAddress Address { get; } = IPAddress.None;
    public int Port { get; }
    internal SIPProtocolsEnum Protocol { get; }
    internal IPEndPoint EndPoint => new(Address, Port);

    public override string ToString() => $"{Protocol}:{Address}:{Port}";
}

/// <summary>From or To: "Name" &lt;uri&gt;;tag=x.</summary>
public class SIPFromHeader
{
    public SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
    {
        FromName = fromName;
        FromURI = fromURI;
        FromTag = fromTag;
    }

    public string? FromName { get; set; }
    public SIPURI? FromURI { get; set; }
    internal string? FromTag { get; set; }
    internal string Params { get; set; } = "";

    internal static SIPFromHeader Parse(string value)
    {
        var m = Regex.Match(value, @"^\s*(?:""?([^""<]*?)""?\s*)?<([^>]*)>(.*)$");
        string? name = null, uri, rest;
        if (m.Success) { name = m.Groups[1].Value.Trim(); uri = m.Groups[2].Value; rest = m.Groups[3].Value; }
        else { var semi = value.IndexOf(';'); uri = semi >= 0 ? value[..semi] : value; rest = semi >= 0 ? value[semi..] : ""; }
        var tag = Regex.Match(rest, @";\s*tag=([^;\s]+)", RegexOptions.IgnoreCase);
        return new SIPFromHeader(string.IsNullOrEmpty(name) ? null : name, SIPURI.ParseSIPURIRelaxed(uri), tag.Success ? tag.Groups[1].Value : null)
        {
            Params = Regex.Replace(rest, @";\s*tag=[^;\s]+", "", RegexOptions.IgnoreCase).Trim()
        };
    }

    public override string ToString() =>
        (FromName is null ? "" : $"\"{FromName}\" ") + $"<{FromURI}>{Params}" + (FromTag is null ? "" : ";tag=" + FromTag);
}

public class SIPToHeader : SIPFromHeader
{
    internal SIPToHeader(SIPFromHeader h) : base(h.FromName, h.FromURI!, h.FromTag) => Params = h.Params;

    public string? ToTag { get => FromTag; set => FromTag = value; }
}

/// <summary>The headers of a message in wire order; From and To parsed.</summary>
public class SIPHeader
{
    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID", ["m"] = "Contact", ["l"] = "Content-Length",
        ["c"] = "Content-Type", ["k"] = "Supported", ["e"] = "Content-Encoding", ["r"] = "Refer-To", ["b"] = "Referred-By", ["o"] = "Event",
    };

    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }
    internal List<KeyValuePair<string, string>> Fields { get; } = [];

    internal string? this[string name]
    {
        get => Fields.FirstOrDefault(f => f.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        set
        {
            Fields.RemoveAll(f => f.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (value is not null) Fields.Add(new(name, value));
        }
    }

    internal List<string> All(string name) =>
        Fields.Where(f => f.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(f => f.Value).ToList();

    /// <summary>Name-addr entries of Via/Route/Record-Route style headers, split at top-level commas.</summary>
    internal List<string> List(string name) =>
        All(name).SelectMany(Split).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    private static IEnumerable<string> Split(string value)
    {
        int depth = 0, start = 0;
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '<') depth++;
            else if (value[i] == '>') depth--;
            else if (value[i] == ',' && depth == 0) { yield return value[start..i]; start = i + 1; }
        }
        yield return value[start..];
    }

    internal static string NewTag() => Guid.NewGuid().ToString("N")[..10];
    internal static string NewBranch() => "z9hG4bK" + Guid.NewGuid().ToString("N");

    internal string CallId => this["Call-ID"] ?? "";
    internal int CSeq => int.Parse(this["CSeq"]!.Trim().Split(' ')[0]);
    internal string CSeqMethod => this["CSeq"]!.Trim().Split(' ').Last();
    internal string TopViaBranch => Regex.Match(List("Via").FirstOrDefault() ?? "", @"branch=([^;,\s]+)").Groups[1].Value;
    /// <summary>The URI of the first Contact.</summary>
    internal string? ContactUri => this["Contact"] is { } c ? SIPFromHeader.Parse(c).FromURI!.ToString() : null;

    internal void Add(string name, string value)
    {
        name = Compact.TryGetValue(name, out var full) ? full : name;
        if (name.Equals("From", StringComparison.OrdinalIgnoreCase)) From = SIPFromHeader.Parse(value);
        else if (name.Equals("To", StringComparison.OrdinalIgnoreCase)) To = new SIPToHeader(SIPFromHeader.Parse(value));
        else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) Fields.Add(new(name, value));
    }

    internal void Write(StringBuilder sb, string body)
    {
        foreach (var via in All("Via")) sb.Append("Via: ").Append(via).Append("\r\n");
        if (From is not null) sb.Append("From: ").Append(From).Append("\r\n");
        if (To is not null) sb.Append("To: ").Append(To).Append("\r\n");
        foreach (var f in Fields.Where(f => f.Key != "Via")) sb.Append(f.Key).Append(": ").Append(f.Value).Append("\r\n");
        sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body)).Append("\r\n\r\n").Append(body);
    }

    internal SIPHeader Copy(params string[] names)
    {
        var h = new SIPHeader { From = From is null ? null : SIPFromHeader.Parse(From.ToString()), To = To is null ? null : new SIPToHeader(SIPFromHeader.Parse(To.ToString())) };
        foreach (var f in Fields.Where(f => names.Contains(f.Key, StringComparer.OrdinalIgnoreCase))) h.Fields.Add(f);
        return h;
    }
}

public abstract class SIPMessage
{
    public SIPHeader Header { get; internal set; } = new();
    public string? Body { get; internal set; }
    /// <summary>Where a received message came from, and the channel/connection to answer on.</summary>
    internal SIPEndPoint? RemoteEndPoint { get; set; }
    internal SIPEndPoint? LocalEndPoint { get; set; }
    internal object? Connection { get; set; }

    /// <summary>Parses one message (start line, headers, body); null when it is not SIP.</summary>
    internal static SIPMessage? Parse(string text)
    {
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = end >= 0 ? text[..end] : text;
        var lines = Regex.Split(head, @"\r\n(?![ \t])");
        SIPMessage msg;
        var start = lines[0].Split([' '], 3);
        if (start.Length < 3) return null;
        if (start[0] == "SIP/2.0") msg = new SIPResponse(int.Parse(start[1]), start[2]);
        else msg = new SIPRequest(start[0], start[1]);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) msg.Header.Add(line[..colon].Trim(), Regex.Replace(line[(colon + 1)..], @"\r\n[ \t]+", " ").Trim());
        }
        var body = end >= 0 ? text[(end + 4)..] : "";
        msg.Body = body.Length > 0 ? body : null;
        return msg;
    }

    protected abstract string StartLine { get; }

    public override string ToString()
    {
        var sb = new StringBuilder(StartLine).Append("\r\n");
        Header.Write(sb, Body ?? "");
        return sb.ToString();
    }
}

public class SIPRequest : SIPMessage
{
    internal SIPRequest(string method, string uri)
    {
        MethodName = method.ToUpperInvariant();
        URI = uri;
    }

    public SIPMethodsEnum Method => Enum.TryParse<SIPMethodsEnum>(MethodName, out var m) ? m : SIPMethodsEnum.UNKNOWN;
    internal string MethodName { get; }
    internal string URI { get; set; }
    protected override string StartLine => $"{MethodName} {URI} SIP/2.0";

    /// <summary>ACK (for a non-2xx answer, §17.1.1.3) or CANCEL (§9.1): same branch, To and CSeq number.</summary>
    internal SIPRequest CreateAckOrCancel(string method, SIPResponse? resp)
    {
        var req = new SIPRequest(method, URI) { Header = Header.Copy("Call-ID", "Route", "Max-Forwards") };
        req.Header.Fields.Insert(0, new("Via", Header.List("Via")[0]));
        if (resp?.Header.To is { } to) req.Header.To = to;
        req.Header["CSeq"] = $"{Header.CSeq} {method}";
        return req;
    }
}

public class SIPResponse : SIPMessage
{
    internal SIPResponse(int status, string reason)
    {
        StatusCode = status;
        ReasonPhrase = reason;
    }

    public SIPResponseStatusCodesEnum Status => (SIPResponseStatusCodesEnum)StatusCode;
    public int StatusCode { get; }
    public string? ReasonPhrase { get; }
    /// <summary>The request this response answers (set for responses made here).</summary>
    internal SIPRequest? Request { get; set; }
    protected override string StartLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

    /// <summary>A response to a received request: Via, From, To, Call-ID, CSeq and Record-Route copied; a To tag added.</summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var resp = new SIPResponse((int)status, reasonPhrase ?? Reason(status))
        {
            Request = request,
            Header = request.Header.Copy("Via", "Call-ID", "CSeq", "Record-Route"),
        };
        if (status != SIPResponseStatusCodesEnum.Trying && resp.Header.To is { ToTag: null } to)
            to.ToTag = SIPHeader.NewTag();
        return resp;
    }

    private static string Reason(SIPResponseStatusCodesEnum status) => status switch
    {
        SIPResponseStatusCodesEnum.Ok => "OK",
        SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
        SIPResponseStatusCodesEnum.TemporarilyUnavailable => "Temporarily Unavailable",
        SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
        SIPResponseStatusCodesEnum.NotAcceptableHere => "Not Acceptable Here",
        SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist => "Call/Transaction Does Not Exist",
        SIPResponseStatusCodesEnum.SessionProgress => "Session Progress",
        _ => Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " "),
    };
}

/// <summary>What an outgoing call is made of: who calls whom, with which credentials.</summary>
public class SIPCallDescriptor
{
    /// <summary>
    /// Only the password, URI, From, To and authentication user name are kept; routeSet,
    /// customHeaders, callDirection, contentType, content and mangleIPAddress are dropped in this
    /// stub. The library keeps them on the descriptor, and its user agent uses the custom headers
    /// and route set when it builds the INVITE.
    /// </summary>
    public SIPCallDescriptor(string username, string password, string uri, string from, string to,
        string? routeSet, List<string>? customHeaders, string authUsername, SIPCallDirection callDirection,
        string contentType, string? content, IPAddress? mangleIPAddress)
    {
        Password = password;
        Uri = uri;
        From = from;
        To = to;
        AuthUsername = string.IsNullOrEmpty(authUsername) ? username : authUsername;
    }

    internal string Password { get; }
    internal string Uri { get; }
    internal string From { get; }
    internal string To { get; }
    internal string AuthUsername { get; }
}
