namespace AlterPhone.Core.Sip;

/// <summary>
/// Decision for a SIP call waiting (a second INVITE while one call is active):
/// how the current call is treated.
/// </summary>
public enum WaitingAction
{
    /// <summary>Put the current call on hold.</summary>
    HoldCurrent,

    /// <summary>Disconnect the current call.</summary>
    HangupCurrent,
}
