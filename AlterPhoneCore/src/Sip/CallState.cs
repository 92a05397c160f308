/*
 * Lists the six call states; Incoming is the zero default.
 */
namespace AlterPhone.Core.Sip;

public enum CallState
{
    Incoming,
    Dialing,
    Ringing,
    Connected,
    OnHold,
    Ended,
}
