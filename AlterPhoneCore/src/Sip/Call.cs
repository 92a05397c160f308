/*
 * Holds the live state of one SIP call for an account and turns it into a history record. The
 * constructor fixes the starting point: incoming calls begin in state Incoming with direction
 * Missed, and outgoing calls begin as Dialing and Outgoing. Other code moves the state forward
 * through the internal setters and timestamps, and also stores the SIP agents, media session and
 * audio endpoint here. TrackRtp is fed each received RTP sequence number, and LossPercent and
 * Quality are derived from the packet counters. Duration runs from ConnectedAt to EndedAt, or to
 * the current time while the call is still going.
 */
using AlterPhone.Core.Audio;
using AlterPhone.Core.History;
using AlterPhone.Core.Models;
using SIPSorcery.Media;
using SIPSorcery.SIP.App;

namespace AlterPhone.Core.Sip;

public sealed class Call
{
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>Id записи истории звонка.</summary>
    public string RecordId { get; } = Guid.NewGuid().ToString("N");
    public Account Account { get; }
    public bool IsIncoming { get; }
    public CallDirection Direction { get; internal set; }
    public string Number { get; }
    public string Name { get; internal set; }
    public CallState State { get; internal set; }
    public string Status { get; internal set; } = "";
    /// <summary>Когда создан звонок.</summary>
    public DateTime StartedAt { get; } = DateTime.Now;
    public DateTime? ConnectedAt { get; internal set; }
    public DateTime? EndedAt { get; internal set; }
    /// <summary>Причина окончания.</summary>
    public string EndReason { get; internal set; } = "";
    /// <summary>Отправленная DTMF-последовательность.</summary>
    public string DtmfSent { get; internal set; } = "";
    /// <summary>Звонок был отвечен.</summary>
    public bool Answered { get; internal set; }
    /// <summary>Абонент поставил на удержание.</summary>
    public bool RemoteHold { get; internal set; }
    /// <summary>Ранние медиа до 200.</summary>
    public bool EarlyMedia { get; internal set; }
    /// <summary>Завершён по ошибке/отказу.</summary>
    public bool Rejected { get; internal set; }
    /// <summary>Пакетов принято / потерь (по gap'ам последовательности) — для индикатора качества.</summary>
    public long PacketsReceived { get; private set; }
    public long PacketsLost { get; private set; }
    /// <summary>Последний согласованный кодек.</summary>
    public string LastCodec { get; internal set; } = "";
    /// <summary>
    /// Counts each packet and adds the skipped sequence numbers to the loss counter; the ushort
    /// cast handles wraparound, so last 65535 then seq 1 gives (ushort)(1-65535)=2, minus 1 = one
    /// lost packet (seq 0).
    /// </summary>
    internal void TrackRtp(ushort seq)
    {
        PacketsReceived++;
        if (_lastSeq >= 0)
        {
            // A repeated seq gives -1 and a packet arriving out of order gives a huge gap; only
            // gaps from 1 to 999 count, so duplicates, reordering and large jumps add no loss.
            var gap = unchecked((ushort)(seq - _lastSeq)) - 1;
            if (gap > 0 && gap < 1000) PacketsLost += gap;
        }
        _lastSeq = seq;
    }
    /// <summary>
    /// Loss is taken over received plus lost packets, e.g. 95 received and 5 lost gives 5%; with no
    /// packets it returns 0 rather than dividing by zero.
    /// </summary>
    public double LossPercent => PacketsReceived + PacketsLost == 0 ? 0 : 100.0 * PacketsLost / (PacketsReceived + PacketsLost);
    /// <summary>Индикатор качества: 0 → нет данных (мало пакетов), 3 отлично, 2 приемлемо, 1 плохо.</summary>
    public int Quality => PacketsReceived < 50 ? 0 : LossPercent < 1.5 ? 3 : LossPercent < 5 ? 2 : 1;
    /// <summary>Звонок в разговоре (соединён или на удержании).</summary>
    public bool IsLive => State is CallState.Connected or CallState.OnHold;
    internal bool LocalHangup { get; set; }
    public string RecordingPath { get; internal set; }
    /// <summary>
    /// Recording is on exactly while the audio endpoint holds a recorder.
    /// </summary>
    public bool IsRecording => Endpoint?.Recorder is not null;
    /// <summary>Согласованный кодек.</summary>
    public string Codec => Endpoint?.Codec is { Length: > 0 } c ? c : LastCodec;

    internal SipAccountClient Client { get; }
    internal SIPUserAgent Ua { get; set; }
    internal SIPServerUserAgent Uas { get; set; }
    internal VoIPMediaSession Media { get; set; }
    internal CallAudioEndPoint Endpoint { get; set; }
    internal bool AudioAcquired { get; set; }
    internal string FailReason { get; set; }

    /// <summary>
    /// -1 means no packet seen yet; an int is used so it can hold every ushort value and also this
    /// sentinel.
    /// </summary>
    private int _lastSeq = -1;

    internal Call(SipAccountClient client, bool incoming, string number, string name)
    {
        Client = client;
        Account = client.Account;
        IsIncoming = incoming;
        Number = number;
        Name = name;
        // An incoming call starts out as Missed and keeps that direction unless it is later
        // changed through the internal setter.
        Direction = incoming ? CallDirection.Missed : CallDirection.Outgoing;
        State = incoming ? CallState.Incoming : CallState.Dialing;
    }

    /// <summary>
    /// Falls back to the number when the name is blank or only repeats the number, ignoring case.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) || string.Equals(Name, Number, StringComparison.OrdinalIgnoreCase) ? Number : Name;

    public TimeSpan Duration
    {
        get
        {
            // Zero until the call connects; while it is live, the time is measured up to now.
            if (ConnectedAt is null) return TimeSpan.Zero;
            return (EndedAt ?? DateTime.Now) - ConnectedAt.Value;
        }
    }

    /// <summary>
    /// Name is blanked when it only repeats the number. Duration is truncated to whole seconds. Any
    /// recording path is recorded as Local.
    /// </summary>
    public CallRecord ToRecord() => new()
    {
        Id = RecordId,
        AccountId = Account.Id,
        AccountTitle = Account.Title,
        StartedAt = StartedAt,
        Direction = Direction,
        Number = Number,
        Name = string.Equals(Name, Number, StringComparison.OrdinalIgnoreCase) ? "" : Name,
        DurationSeconds = (int)Duration.TotalSeconds,
        Answered = Answered,
        EndReason = EndReason,
        Codec = Codec,
        RecordingPath = RecordingPath ?? "",
        RecordingStatus = RecordingPath is null ? RecordingStatus.None : RecordingStatus.Local,
    };
}
