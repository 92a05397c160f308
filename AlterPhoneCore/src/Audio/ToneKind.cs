namespace AlterPhone.Core.Audio;

/// <summary>Local call-terminal tone kinds.</summary>
public enum ToneKind
{
    /// <summary>
    /// Not a tone: PlayTone(None) only stops the current one.
    /// </summary>
    None,

    /// <summary>Ringback heard by the caller: 425 Hz, 1 s on / 4 s off.</summary>
    Ringback,

    /// <summary>Short double beep over the active call while a second incoming call waits (local only).</summary>
    CallWaiting,

    /// <summary>425 Hz, 0.35 s on / 0.35 s off.</summary>
    Busy,
}
