// Stand-in for the SIPSorcery library (not served by any registry here): only the types and
// members that AlterPhone's core calls, written from those callers and RFC 3261.
using System.Net;
using System.Net.Security;

namespace SIPSorcery.SIP;

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
public delegate void SIPTransportRequestTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
public delegate void SIPTransportResponseTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse sipResponse);

/// <summary>Sends and receives SIP messages over its channels.</summary>
public class SIPTransport
{
    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;
    public event SIPTransportRequestTraceDelegate? SIPRequestInTraceEvent;
    public event SIPTransportRequestTraceDelegate? SIPRequestOutTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseInTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseOutTraceEvent;

    public void AddSIPChannel(SIPChannel channel) => throw new NotSupportedException();
    public Task SendResponseAsync(SIPResponse response) => throw new NotSupportedException();
    public void Shutdown() => throw new NotSupportedException();
}

public abstract class SIPChannel
{
}

public class SIPUDPChannel : SIPChannel
{
    public SIPUDPChannel(IPEndPoint endPoint) => throw new NotSupportedException();
}

public class SIPTCPChannel : SIPChannel
{
    public SIPTCPChannel(IPEndPoint endPoint) => throw new NotSupportedException();
}

public class SIPTLSChannel : SIPChannel
{
    public SIPTLSChannel(IPEndPoint endPoint, bool useDualMode, RemoteCertificateValidationCallback certificateValidation) => throw new NotSupportedException();
}
