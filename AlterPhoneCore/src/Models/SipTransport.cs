/*
 * Lists SIP transports; Udp, the first member, is the zero default.
 */
namespace AlterPhone.Core.Models;

public enum SipTransport
{
    Udp,
    Tcp,
    Tls,
}
