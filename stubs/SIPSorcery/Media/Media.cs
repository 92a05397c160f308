// Stand-in for SIPSorcery's media session, written from its callers and the RFCs:
// SDP offer/answer (3264, 4566), RTP (3550, 3551), telephone-event (4733), SDES (4568) for SRTP (3711).
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Sys
{
    public class PortRange
    {
        public PortRange(int start, int end) { Start = start; End = end; }
        public int Start { get; }
        public int End { get; }
    }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio, video, application }

    public enum RtpSecureMediaOptionEnum { RtpAvp, SdpSDesBestEffort, SdpSDesRequired }

    /// <summary>
    /// Carries only the sequence number, whereas SIPSorcery's RTPHeader also exposes the version,
    /// marker, payload type, timestamp and SSRC.
    /// </summary>
    public class RTPHeader
    {
        public ushort SequenceNumber { get; set; }
    }

    public class RTPPacket
    {
        public RTPHeader Header { get; } = new();
        public byte[] Payload { get; set; } = [];
    }
}

namespace SIPSorcery.Media
{
    public class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }

    public class VoIPMediaSessionConfig
    {
        public MediaEndPoints MediaEndPoint { get; set; } = new();
        public IPAddress? BindAddress { get; set; }
        public RtpSecureMediaOptionEnum RtpSecureMediaOption { get; set; }
        public PortRange? RtpPortRange { get; set; }
    }

    /// <summary>The media of one call: RTP socket, SDP offer/answer, codecs.</summary>
    public class VoIPMediaSession
    {
        private const int TelephoneEvent = 101;

        private readonly VoIPMediaSessionConfig _config;
        private readonly Socket _socket;
        private readonly object _sendLock = new();
        private readonly uint _ssrc;
        private readonly long _sessionId;
        private int _version;
        private ushort _seq;
        private uint _timestamp;
        private bool _marker = true;
        private IPEndPoint? _remote;
        // Negotiated formats with the payload types of the SDP; the first is sent.
        private List<AudioFormat> _formats = [];
        private int _eventPt = -1;
        private bool _started, _closed;
        // SDES: our master key and salt as a=crypto gives them; the far end's, once agreed.
        private readonly string _localKey;
        private string? _remoteKey;
        private SrtpContext? _srtpSend, _srtpReceive;

        public VoIPMediaSession(VoIPMediaSessionConfig config)
        {
            _config = config;
            var key = new byte[30];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            _localKey = Convert.ToBase64String(key);
            var random = new Random();
            _ssrc = (uint)random.Next();
            _seq = (ushort)random.Next(ushort.MaxValue);
            _timestamp = (uint)random.Next();
            _sessionId = random.Next(1, int.MaxValue);

            var bind = config.BindAddress ?? IPAddress.Any;
            _socket = new Socket(bind.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 500 };
            if (config.RtpPortRange is not { } range)
                _socket.Bind(new IPEndPoint(bind, 0));
            else
            {
                // RTP takes even ports (RFC 3550 §11).
                for (var port = range.Start + (range.Start & 1); ; port += 2)
                {
                    try { _socket.Bind(new IPEndPoint(bind, port)); break; }
                    catch (SocketException) when (port + 2 <= range.End) { }
                }
            }
        }

        public bool AcceptRtpFromAny { get; set; }
        public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

        internal bool LocalHold { get; set; }
        internal bool RemoteHold { get; private set; }

        private List<AudioFormat> LocalFormats =>
            _config.MediaEndPoint.AudioSource?.GetAudioSourceFormats() ?? _config.MediaEndPoint.AudioSink?.GetAudioSinkFormats() ?? [];

        private RtpSecureMediaOptionEnum Srtp => _config.RtpSecureMediaOption;

        /// <summary>"Required" offers RTP/SAVP; "best effort" offers RTP/AVP with a key, which a far end without SRTP ignores.</summary>
        internal string CreateOffer(IPAddress? connectionAddress) =>
            BuildSdp(connectionAddress, Srtp == RtpSecureMediaOptionEnum.SdpSDesRequired ? "RTP/SAVP" : "RTP/AVP", LocalFormats, TelephoneEvent,
                LocalHold ? "sendonly" : "sendrecv", Srtp == RtpSecureMediaOptionEnum.RtpAvp ? null : "1");

        internal string? CreateAnswer(string remoteOffer, IPAddress? connectionAddress)
        {
            var offer = Sdp.Parse(remoteOffer);
            if (offer is null || offer.Port == 0) return null;
            // RTP/SAVP needs a key that we can use; "required" takes nothing else.
            var crypto = offer.Crypto.FirstOrDefault(c => c.Suite == SrtpContext.Suite);
            if (offer.Profile == "RTP/SAVP" ? Srtp == RtpSecureMediaOptionEnum.RtpAvp || crypto.Key is null
                : offer.Profile != "RTP/AVP" || Srtp == RtpSecureMediaOptionEnum.SdpSDesRequired) return null;
            // RFC 3264 §6.1: the answer keeps the offerer's order and payload types.
            var formats = Common(offer);
            if (formats.Count == 0) return null;

            RemoteHold = offer.Direction is "sendonly" or "inactive";
            var send = offer.Direction is "sendrecv" or "recvonly";
            var receive = offer.Direction is "sendrecv" or "sendonly" && !LocalHold;
            var direction = send ? (receive ? "sendrecv" : "sendonly") : (receive ? "recvonly" : "inactive");
            var eventPt = EventPayloadType(offer);
            var secure = Srtp != RtpSecureMediaOptionEnum.RtpAvp && crypto.Key is not null;
            Secure(secure ? crypto.Key : null);
            Apply(formats, eventPt, offer);
            return BuildSdp(connectionAddress, offer.Profile, formats, eventPt, direction, secure ? crypto.Tag : null);
        }

        internal bool SetRemoteAnswer(string sdp)
        {
            var answer = Sdp.Parse(sdp);
            if (answer is null || answer.Port == 0) return false;
            var formats = Common(answer);
            if (formats.Count == 0) return false;
            var crypto = answer.Crypto.FirstOrDefault(c => c.Suite == SrtpContext.Suite);
            if (Srtp == RtpSecureMediaOptionEnum.SdpSDesRequired && (answer.Profile != "RTP/SAVP" || crypto.Key is null)) return false;
            // "Best effort" falls back to plain RTP when the answer brings no key.
            Secure(Srtp == RtpSecureMediaOptionEnum.RtpAvp ? null : crypto.Key);
            Apply(formats, EventPayloadType(answer), answer);
            return true;
        }

        /// <summary>Our formats that the remote SDP lists, in its order and with its payload types.</summary>
        private List<AudioFormat> Common(Sdp remote)
        {
            var local = LocalFormats;
            List<AudioFormat> common = [];
            foreach (var (pt, name, clock) in remote.Formats)
            {
                var f = local.FirstOrDefault(l => string.Equals(l.FormatName, name, StringComparison.OrdinalIgnoreCase) && l.RtpClockRate == clock);
                if (!f.IsEmpty())
                    common.Add(new AudioFormat(pt, f.FormatName, f.ClockRate, f.RtpClockRate, f.ChannelCount, f.Parameters));
            }
            return common;
        }

        private static int EventPayloadType(Sdp sdp) =>
            sdp.Formats.FirstOrDefault(f => string.Equals(f.Name, "telephone-event", StringComparison.OrdinalIgnoreCase)).Pt is var pt && pt > 0 ? pt : -1;

        private void Secure(string? remoteKey)
        {
            lock (_sendLock)
            {
                _srtpSend = remoteKey is null ? null : _srtpSend ?? new SrtpContext(Convert.FromBase64String(_localKey));
                if (remoteKey != _remoteKey)
                    _srtpReceive = remoteKey is null ? null : new SrtpContext(Convert.FromBase64String(remoteKey));
                _remoteKey = remoteKey;
            }
        }

        private void Apply(List<AudioFormat> formats, int eventPt, Sdp remote)
        {
            _formats = formats;
            _eventPt = eventPt;
            _remote = new IPEndPoint(remote.Address ?? IPAddress.Loopback, remote.Port);
            _marker = true;
            _config.MediaEndPoint.AudioSource?.SetAudioSourceFormat(formats[0]);
            _config.MediaEndPoint.AudioSink?.SetAudioSinkFormat(formats[0]);
            OnAudioFormatsNegotiated?.Invoke(formats);
        }

        private string BuildSdp(IPAddress? address, string profile, List<AudioFormat> formats, int eventPt, string direction, string? cryptoTag)
        {
            address ??= LocalAddress();
            var ip = (address.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6 " : "IP4 ") + address;
            var pts = formats.Select(f => f.FormatID).ToList();
            if (eventPt >= 0) pts.Add(eventPt);
            var sdp = new StringBuilder()
                .Append($"v=0\r\no=- {_sessionId} {++_version} IN {ip}\r\ns=-\r\nc=IN {ip}\r\nt=0 0\r\n")
                .Append($"m=audio {((IPEndPoint)_socket.LocalEndPoint).Port} {profile} {string.Join(" ", pts)}\r\n");
            foreach (var f in formats)
            {
                sdp.Append($"a=rtpmap:{f.FormatID} {f.FormatName}/{f.RtpClockRate}{(f.ChannelCount > 1 ? "/" + f.ChannelCount : "")}\r\n");
                if (f.Parameters is not null) sdp.Append($"a=fmtp:{f.FormatID} {f.Parameters}\r\n");
            }
            if (eventPt >= 0) sdp.Append($"a=rtpmap:{eventPt} telephone-event/8000\r\na=fmtp:{eventPt} 0-16\r\n");
            if (cryptoTag is not null) sdp.Append($"a=crypto:{cryptoTag} {SrtpContext.Suite} inline:{_localKey}\r\n");
            return sdp.Append($"a={direction}\r\n").ToString();
        }

        /// <summary>The bind address, or for Any the first address of an interface that is up.</summary>
        private IPAddress LocalAddress()
        {
            var bound = ((IPEndPoint)_socket.LocalEndPoint).Address;
            if (!bound.Equals(IPAddress.Any)) return bound;
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
        }

        /// <summary>
        /// Starts no RTCP, unlike SIPSorcery's RTP session, which begins sending RTCP reports when
        /// started.
        /// </summary>
        internal Task Start()
        {
            if (_started || _closed) return Task.CompletedTask;
            _started = true;
            if (_config.MediaEndPoint.AudioSource is { } source)
            {
                source.OnAudioSourceEncodedSample += SendAudio;
                _ = source.StartAudio();
            }
            _ = _config.MediaEndPoint.AudioSink?.StartAudioSink();
            new Thread(Receive) { IsBackground = true, Name = "RTP" }.Start();
            return Task.CompletedTask;
        }

        private void SendAudio(uint durationRtpUnits, byte[] sample)
        {
            var formats = _formats;
            if (formats.Count == 0) return;
            lock (_sendLock)
            {
                Send(formats[0].FormatID, _timestamp, sample, _marker);
                _marker = false;
                _timestamp += durationRtpUnits;
            }
        }

        private void Send(int payloadType, uint timestamp, byte[] payload, bool marker)
        {
            if (_closed || _remote is not { } remote) return;
            var packet = new byte[12 + payload.Length];
            packet[0] = 0x80;
            packet[1] = (byte)(payloadType | (marker ? 0x80 : 0));
            lock (_sendLock)
            {
                _seq++;
                packet[2] = (byte)(_seq >> 8);
                packet[3] = (byte)_seq;
                for (var i = 0; i < 4; i++)
                {
                    packet[4 + i] = (byte)(timestamp >> (24 - 8 * i));
                    packet[8 + i] = (byte)(_ssrc >> (24 - 8 * i));
                }
                Buffer.BlockCopy(payload, 0, packet, 12, payload.Length);
                if (_srtpSend is { } srtp) packet = srtp.Protect(packet);
                try { _socket.SendTo(packet, remote); } catch (SocketException) { } catch (ObjectDisposedException) { }
            }
        }

        private void Receive()
        {
            var buffer = new byte[2048];
            while (!_closed)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try { length = _socket.ReceiveFrom(buffer, ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                // A handler's fault must not end the receive thread (nor the process).
                try { Handle(buffer, length, (IPEndPoint)from); } catch { }
            }
        }

        private void Handle(byte[] buffer, int length, IPEndPoint from)
        {
            if (length < 12 || buffer[0] >> 6 != 2) return;
            if (_srtpReceive is { } srtp)
            {
                var plain = srtp.Unprotect(buffer, length);
                if (plain is null) return;
                buffer = plain;
                length = plain.Length;
            }
            if (!from.Equals(_remote))
            {
                // Symmetric RTP: latch onto where the far end really sends from.
                if (!AcceptRtpFromAny) return;
                _remote = from;
            }
            var offset = SrtpContext.RtpHeaderLength(buffer);
            var end = (buffer[0] & 0x20) != 0 ? length - buffer[length - 1] : length;
            if (offset > end) return;

            // Handlers get only the payload and the sequence number; the other header fields are
            // not passed on.
            var packet = new RTPPacket { Payload = new byte[end - offset] };
            Buffer.BlockCopy(buffer, offset, packet.Payload, 0, packet.Payload.Length);
            packet.Header.SequenceNumber = (ushort)(buffer[2] << 8 | buffer[3]);
            OnRtpPacketReceived?.Invoke(from, SDPMediaTypesEnum.audio, packet);

            var format = _formats.FirstOrDefault(f => f.FormatID == (buffer[1] & 0x7F));
            if (!format.IsEmpty())
                _config.MediaEndPoint.AudioSink?.GotEncodedMediaFrame(new EncodedAudioFrame(format, packet.Payload));
        }

        /// <summary>One RFC 4733 event: 100 ms of updates, then the end packet three times.</summary>
        internal async Task SendDtmf(byte eventId)
        {
            if (_eventPt < 0) return;
            var timestamp = _timestamp;
            for (var i = 1; i <= 8; i++)
            {
                var duration = Math.Min(i, 5) * 160;
                Send(_eventPt, timestamp, [eventId, (byte)((i > 5 ? 0x80 : 0) | 10), (byte)(duration >> 8), (byte)duration], i == 1);
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// The reason is ignored and no RTCP BYE is sent, whereas SIPSorcery's Close sends a BYE
        /// that carries the reason.
        /// </summary>
        public void Close(string reason)
        {
            if (_closed) return;
            _closed = true;
            if (_config.MediaEndPoint.AudioSource is { } source)
                source.OnAudioSourceEncodedSample -= SendAudio;
            _socket.Close();
        }

        /// <summary>The parts of an SDP that the first audio m= line uses (RFC 4566).</summary>
        private sealed class Sdp
        {
            public IPAddress? Address;
            public int Port;
            public string Profile = "";
            public List<(int Pt, string? Name, int Clock)> Formats = [];
            public string Direction = "sendrecv";
            public List<(string Tag, string Suite, string? Key)> Crypto = [];

            public static Sdp? Parse(string text)
            {
                var sdp = new Sdp();
                var inAudio = false;
                var seenMedia = false;
                List<int> pts = [];
                Dictionary<int, (string, int)> maps = [];
                foreach (var raw in text.Split('\n'))
                {
                    var line = raw.Trim();
                    if (line.Length < 2 || line[1] != '=') continue;
                    var value = line.Substring(2);
                    if (line[0] == 'm')
                    {
                        inAudio = !seenMedia && value.StartsWith("audio ");
                        seenMedia = true;
                        if (!inAudio) continue;
                        var parts = value.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                        sdp.Port = int.Parse(parts[1]);
                        sdp.Profile = parts[2];
                        pts = parts.Skip(3).Select(int.Parse).ToList();
                    }
                    else if (seenMedia && !inAudio) continue;
                    else if (line[0] == 'c')
                        sdp.Address = IPAddress.Parse(value.Split(' ').Last());
                    else if (value is "sendrecv" or "sendonly" or "recvonly" or "inactive")
                        sdp.Direction = value;
                    else if (value.StartsWith("rtpmap:"))
                    {
                        var parts = value.Substring(7).Split(' ', '/');
                        maps[int.Parse(parts[0])] = (parts[1], int.Parse(parts[2]));
                    }
                    else if (value.StartsWith("crypto:"))
                    {
                        // a=crypto:<tag> <suite> inline:<key||salt>[|lifetime][|MKI:length]
                        var parts = value.Substring(7).Split(' ');
                        sdp.Crypto.Add((parts[0], parts[1], parts[2].StartsWith("inline:") ? parts[2].Substring(7).Split('|')[0] : null));
                    }
                }
                if (!seenMedia || sdp.Profile == "") return null;
                // Static payload types of RFC 3551 need no rtpmap.
                foreach (var pt in pts)
                    sdp.Formats.Add(maps.TryGetValue(pt, out var map) ? (pt, map.Item1, map.Item2)
                        : (pt, pt switch { 0 => "PCMU", 8 => "PCMA", 9 => "G722", _ => null }, 8000));
                return sdp;
            }
        }
    }
}
