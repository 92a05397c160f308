// Stand-in for the SIPSorcery library (not served by any registry here): only the types and
// members that AlterPhone's core calls, written from those callers and RFC 3261.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.SIP.App;

namespace SIPSorcery.SIP;

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
public delegate void SIPTransportRequestTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
public delegate void SIPTransportResponseTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse sipResponse);

/// <summary>
/// Sends and receives SIP messages over its channels and keeps the RFC 3261 §17 transactions:
/// client requests are retransmitted over UDP until answered, retransmitted requests get the last
/// response again, final INVITE responses are repeated until the ACK comes.
/// </summary>
public class SIPTransport
{
    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;
    public event SIPTransportRequestTraceDelegate? SIPRequestInTraceEvent;
    public event SIPTransportRequestTraceDelegate? SIPRequestOutTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseInTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseOutTraceEvent;

    internal const int T1 = 500, T2 = 4000, TimeoutMs = 64 * T1;

    private readonly List<SIPChannel> _channels = [];
    private readonly ConcurrentDictionary<string, ClientTx> _clientTx = new();
    private readonly ConcurrentDictionary<string, ServerTx> _serverTx = new();
    /// <summary>User agents by the Call-ID of their dialogs: in-dialog requests go to them.</summary>
    internal ConcurrentDictionary<string, SIPUserAgent> Dialogs { get; } = new();
    /// <summary>The account's digest credentials, set by its registration agent; they answer challenges to requests that carry none.</summary>
    internal (string User, string Password)? Credentials { get; set; }

    internal sealed class ClientTx(SIPRequest request, Action<SIPResponse>? provisional)
    {
        public SIPRequest Request = request;
        public Action<SIPResponse>? Provisional = provisional;
        public TaskCompletionSource<SIPResponse?> Final = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool GotProvisional;
        /// <summary>The ACK sent for the final response, repeated when the response is.</summary>
        public SIPRequest? Ack;
        public SIPEndPoint? AckTo;
    }

    internal sealed class ServerTx(SIPRequest request)
    {
        public SIPRequest Request = request;
        public SIPResponse? Last;
        public bool Acked;
        public Action? Cancelled;
    }

    public void AddSIPChannel(SIPChannel channel)
    {
        channel.Transport = this;
        channel.Start();
        _channels.Add(channel);
    }

    private SIPChannel ChannelFor(SIPProtocolsEnum protocol) => _channels.FirstOrDefault(c => c.Protocol == protocol) ?? _channels[0];

    internal SIPProtocolsEnum DefaultProtocol => _channels[0].Protocol;

    /// <summary>Our address as the far end sees it when we send to <paramref name="dst"/> (connects TCP/TLS first).</summary>
    internal async Task<SIPEndPoint> LocalFor(SIPEndPoint dst)
    {
        var channel = ChannelFor(dst.Protocol);
        return new SIPEndPoint(channel.Protocol, await channel.LocalFor(dst.EndPoint));
    }

    /// <summary>Where a URI is sent: its host and port, transport from ;transport= or sips:.</summary>
    internal static async Task<SIPEndPoint> ResolveAsync(SIPURI uri, SIPProtocolsEnum defaultProtocol)
    {
        var protocol = uri.Protocol ?? defaultProtocol;
        var host = uri.Host;
        int port = protocol == SIPProtocolsEnum.tls ? 5061 : 5060;
        var colon = host.LastIndexOf(':');
        if (colon > 0 && int.TryParse(host[(colon + 1)..], out var p)) { port = p; host = host[..colon]; }
        if (!IPAddress.TryParse(host, out var ip))
            ip = (await Dns.GetHostAddressesAsync(host)).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
        return new SIPEndPoint(protocol, new IPEndPoint(ip, port));
    }

    internal async Task SendAsync(SIPMessage msg, SIPEndPoint dst, object? connection = null)
    {
        var channel = ChannelFor(dst.Protocol);
        var local = new SIPEndPoint(channel.Protocol, channel.ListenEndPoint);
        if (msg is SIPRequest req) SIPRequestOutTraceEvent?.Invoke(local, dst, req);
        else SIPResponseOutTraceEvent?.Invoke(local, dst, (SIPResponse)msg);
        await channel.SendAsync(Encoding.UTF8.GetBytes(msg.ToString()), dst.EndPoint, connection);
    }

    /// <summary>
    /// Sends a request as a client transaction and gives its final response, or null when none
    /// came in time (Timer B/F). Provisional responses go to <paramref name="provisional"/>.
    /// </summary>
    internal async Task<SIPResponse?> SendRequestAsync(SIPRequest req, SIPEndPoint dst, Action<SIPResponse>? provisional = null, Action<ClientTx>? created = null)
    {
        var key = req.Header.TopViaBranch + " " + req.MethodName;
        var tx = new ClientTx(req, provisional);
        _clientTx[key] = tx;
        created?.Invoke(tx);
        try
        {
            await SendAsync(req, dst);
            bool invite = req.MethodName == "INVITE";
            var clock = Stopwatch.StartNew();
            for (int interval = T1; ;)
            {
                if (await Task.WhenAny(tx.Final.Task, Task.Delay(interval)) == tx.Final.Task) break;
                if (invite && tx.GotProvisional) continue;
                if (clock.ElapsedMilliseconds >= TimeoutMs) { tx.Final.TrySetResult(null); break; }
                if (dst.Protocol == SIPProtocolsEnum.udp) await SendAsync(req, dst);
                interval = Math.Min(interval * 2, T2);
            }
        }
        catch (Exception)
        {
            tx.Final.TrySetResult(null);
        }
        _ = Task.Delay(TimeoutMs).ContinueWith(_ => _clientTx.TryRemove(key, out var _), TaskScheduler.Default);
        return await tx.Final.Task;
    }

    internal ServerTx? FindServerTx(SIPRequest req) => _serverTx.TryGetValue(req.Header.TopViaBranch + " " + req.MethodName, out var tx) ? tx : null;

    /// <summary>
    /// The response goes to the address and connection its request came in on, and it needs
    /// response.Request to be set. RFC 3261 §18.2.2 instead takes the destination from the top Via
    /// header, using its received and rport values.
    /// </summary>
    public async Task SendResponseAsync(SIPResponse response)
    {
        var req = response.Request!;
        var tx = FindServerTx(req);
        if (tx is not null) tx.Last = response;
        await SendAsync(response, req.RemoteEndPoint!, req.Connection);
        if (tx is null || req.MethodName != "INVITE" || response.StatusCode < 200) return;
        _ = Task.Run(async () =>
        {
            // The final answer to an INVITE is repeated until its ACK (UDP), then forgotten.
            var clock = Stopwatch.StartNew();
            for (int interval = T1; !tx.Acked && clock.ElapsedMilliseconds < TimeoutMs; interval = Math.Min(interval * 2, T2))
            {
                await Task.Delay(interval);
                if (!tx.Acked && req.RemoteEndPoint!.Protocol == SIPProtocolsEnum.udp && tx.Last == response)
                    try { await SendAsync(response, req.RemoteEndPoint, req.Connection); } catch { }
            }
            _serverTx.TryRemove(req.Header.TopViaBranch + " INVITE", out _);
        });
    }

    /// <summary>A message arrived on a channel.</summary>
    internal async Task ReceiveAsync(string text, SIPEndPoint local, SIPEndPoint remote, object? connection)
    {
        SIPMessage? msg;
        try { msg = SIPMessage.Parse(text); } catch { return; }
        if (msg is null) return;
        msg.LocalEndPoint = local;
        msg.RemoteEndPoint = remote;
        msg.Connection = connection;

        if (msg is SIPResponse resp)
        {
            SIPResponseInTraceEvent?.Invoke(local, remote, resp);
            if (!_clientTx.TryGetValue(resp.Header.TopViaBranch + " " + resp.Header.CSeqMethod, out var ctx)) return;
            if (resp.StatusCode < 200)
            {
                ctx.GotProvisional = true;
                ctx.Provisional?.Invoke(resp);
            }
            else if (ctx.Final.TrySetResult(resp))
            {
                if (ctx.Request.MethodName == "INVITE" && resp.StatusCode >= 300)
                {
                    // Non-2xx: the transaction itself ACKs (§17.1.1.3), on the same branch.
                    ctx.Ack = ctx.Request.CreateAckOrCancel("ACK", resp);
                    ctx.AckTo = remote;
                    await SendAsync(ctx.Ack, remote);
                }
            }
            else if (ctx.Ack is not null)
                await SendAsync(ctx.Ack, ctx.AckTo!);
            return;
        }

        var req = (SIPRequest)msg;
        SIPRequestInTraceEvent?.Invoke(local, remote, req);
        var h = req.Header;
        SIPUserAgent? ua = null;
        if (h.To?.ToTag is not null) Dialogs.TryGetValue(h.CallId, out ua);
        if (req.MethodName == "ACK")
        {
            foreach (var t in _serverTx.Values)
                if (t.Request.MethodName == "INVITE" && t.Request.Header.CallId == h.CallId && t.Request.Header.CSeq == h.CSeq)
                    t.Acked = true;
            return;
        }
        if (req.MethodName == "CANCEL")
        {
            _serverTx.TryGetValue(h.TopViaBranch + " INVITE", out var invite);
            await SendResponseAsync(SIPResponse.GetResponse(req, invite is null ? SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist : SIPResponseStatusCodesEnum.Ok, null));
            if (invite is not null && (invite.Last is null || invite.Last.StatusCode < 200)) invite.Cancelled?.Invoke();
            return;
        }
        var key = h.TopViaBranch + " " + req.MethodName;
        if (_serverTx.TryGetValue(key, out var old))
        {
            if (old.Last is not null) await SendAsync(old.Last, remote, connection);
            return;
        }
        _serverTx[key] = new ServerTx(req);
        if (req.MethodName != "INVITE")
            _ = Task.Delay(TimeoutMs).ContinueWith(_ => _serverTx.TryRemove(key, out var _), TaskScheduler.Default);

        if (ua is not null) ua.OnInDialogRequest(req);
        else if (SIPTransportRequestReceived is { } handler) await handler(local, remote, req);
    }

    public void Shutdown()
    {
        foreach (var c in _channels) c.Close();
        foreach (var tx in _clientTx.Values) tx.Final.TrySetResult(null);
    }
}

public abstract class SIPChannel
{
    internal SIPTransport? Transport { get; set; }
    internal abstract SIPProtocolsEnum Protocol { get; }
    internal IPEndPoint ListenEndPoint { get; set; } = new(IPAddress.Any, 0);
    internal abstract void Start();
    internal abstract Task<IPEndPoint> LocalFor(IPEndPoint dst);
    internal abstract Task SendAsync(byte[] data, IPEndPoint dst, object? connection);
    internal abstract void Close();

    /// <summary>The address the OS sends from towards <paramref name="dst"/> when bound to Any.</summary>
    protected IPAddress SourceAddressFor(IPEndPoint dst)
    {
        if (!ListenEndPoint.Address.Equals(IPAddress.Any)) return ListenEndPoint.Address;
        using var probe = new Socket(dst.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(dst);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }
}

public class SIPUDPChannel : SIPChannel
{
    private readonly UdpClient _udp;

    public SIPUDPChannel(IPEndPoint endPoint)
    {
        _udp = new UdpClient(endPoint);
        ListenEndPoint = (IPEndPoint)_udp.Client.LocalEndPoint!;
    }

    internal override SIPProtocolsEnum Protocol => SIPProtocolsEnum.udp;

    internal override void Start() => Task.Run(async () =>
    {
        var local = new SIPEndPoint(Protocol, ListenEndPoint);
        while (true)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            var text = Encoding.UTF8.GetString(r.Buffer);
            if (text.Trim().Length > 0)
                try { await Transport!.ReceiveAsync(text, local, new SIPEndPoint(Protocol, r.RemoteEndPoint), null); } catch { }
        }
    });

    internal override Task<IPEndPoint> LocalFor(IPEndPoint dst) => Task.FromResult(new IPEndPoint(SourceAddressFor(dst), ListenEndPoint.Port));

    internal override Task SendAsync(byte[] data, IPEndPoint dst, object? connection) => _udp.SendAsync(data, data.Length, dst);

    internal override void Close() => _udp.Close();
}

/// <summary>SIP over TCP: listens on its end point and keeps one connection per far end, reused both ways.</summary>
public class SIPTCPChannel : SIPChannel
{
    private readonly TcpListener? _listener;
    private readonly ConcurrentDictionary<string, Task<Connection>> _connections = new();

    protected sealed class Connection(TcpClient client, Stream stream)
    {
        public readonly TcpClient Client = client;
        public readonly Stream Stream = stream;
        public readonly SemaphoreSlim WriteLock = new(1, 1);
    }

    public SIPTCPChannel(IPEndPoint endPoint) : this(endPoint, true) { }

    protected SIPTCPChannel(IPEndPoint endPoint, bool listen)
    {
        ListenEndPoint = endPoint;
        if (!listen) return;
        _listener = new TcpListener(endPoint);
        _listener.Start();
        ListenEndPoint = (IPEndPoint)_listener.LocalEndpoint;
    }

    internal override SIPProtocolsEnum Protocol => SIPProtocolsEnum.tcp;

    internal override void Start()
    {
        if (_listener is null) return;
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                var conn = new Connection(client, client.GetStream());
                _connections[client.Client.RemoteEndPoint!.ToString()] = Task.FromResult(conn);
                _ = ReadLoop(conn);
            }
        });
    }

    /// <summary>Wraps a new outgoing connection's stream (TLS does its handshake here).</summary>
    protected virtual Task<Stream> WrapAsync(NetworkStream stream, IPEndPoint dst) => Task.FromResult<Stream>(stream);

    private Task<Connection> Connect(IPEndPoint dst)
    {
        var task = _connections.GetOrAdd(dst.ToString(), key => Task.Run(async () =>
        {
            var client = new TcpClient(dst.AddressFamily);
            client.Client.Bind(new IPEndPoint(ListenEndPoint.Address, 0));
            await client.ConnectAsync(dst.Address, dst.Port);
            var conn = new Connection(client, await WrapAsync(client.GetStream(), dst));
            _ = ReadLoop(conn);
            return conn;
        }));
        task.ContinueWith(t => _connections.TryRemove(dst.ToString(), out _), TaskContinuationOptions.NotOnRanToCompletion);
        return task;
    }

    internal override async Task<IPEndPoint> LocalFor(IPEndPoint dst) =>
        (IPEndPoint)(await Connect(dst)).Client.Client.LocalEndPoint!;

    internal override async Task SendAsync(byte[] data, IPEndPoint dst, object? connection)
    {
        Connection conn;
        try { conn = connection as Connection ?? await Connect(dst); }
        catch { _connections.TryRemove(dst.ToString(), out _); throw; }
        await conn.WriteLock.WaitAsync();
        try { await conn.Stream.WriteAsync(data, 0, data.Length); }
        catch { _connections.TryRemove(dst.ToString(), out _); throw; }
        finally { conn.WriteLock.Release(); }
    }

    /// <summary>Cuts the byte stream into messages by Content-Length (§18.3).</summary>
    private async Task ReadLoop(Connection conn)
    {
        var remoteEp = (IPEndPoint)conn.Client.Client.RemoteEndPoint!;
        var remote = new SIPEndPoint(Protocol, remoteEp);
        var local = new SIPEndPoint(Protocol, (IPEndPoint)conn.Client.Client.LocalEndPoint!);
        var pending = new List<byte>();
        var buffer = new byte[8192];
        try
        {
            while (true)
            {
                int n = await conn.Stream.ReadAsync(buffer, 0, buffer.Length);
                if (n <= 0) break;
                pending.AddRange(buffer.Take(n));
                while (true)
                {
                    while (pending.Count > 0 && (pending[0] == '\r' || pending[0] == '\n')) pending.RemoveAt(0);
                    var text = Encoding.UTF8.GetString(pending.ToArray());
                    var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (end < 0) break;
                    var m = Regex.Match(text[..end], @"^(?:Content-Length|l)[ \t]*:[ \t]*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    int headBytes = Encoding.UTF8.GetByteCount(text[..(end + 4)]);
                    int total = headBytes + (m.Success ? int.Parse(m.Groups[1].Value) : 0);
                    if (pending.Count < total) break;
                    var message = Encoding.UTF8.GetString(pending.GetRange(0, total).ToArray());
                    pending.RemoveRange(0, total);
                    try { await Transport!.ReceiveAsync(message, local, remote, conn); } catch { }
                }
            }
        }
        catch { }
        _connections.TryRemove(remoteEp.ToString(), out _);
        conn.Client.Close();
    }

    internal override void Close()
    {
        _listener?.Stop();
        foreach (var c in _connections.Values)
            if (c.Status == TaskStatus.RanToCompletion) c.Result.Client.Close();
    }
}

/// <summary>SIP over TLS as a client: connects out and takes requests back on the same connection.</summary>
public class SIPTLSChannel : SIPTCPChannel
{
    private readonly RemoteCertificateValidationCallback _validation;

    /// <summary>
    /// useDualMode is never read here.
    /// </summary>
    public SIPTLSChannel(IPEndPoint endPoint, bool useDualMode, RemoteCertificateValidationCallback certificateValidation)
        : base(endPoint, false) => _validation = certificateValidation;

    internal override SIPProtocolsEnum Protocol => SIPProtocolsEnum.tls;

    protected override async Task<Stream> WrapAsync(NetworkStream stream, IPEndPoint dst)
    {
        var ssl = new SslStream(stream, false, _validation);
        await ssl.AuthenticateAsClientAsync(dst.Address.ToString(), null, SslProtocols.Tls12, false);
        return ssl;
    }
}
