namespace AlterPhone.Core.Models;

public enum RouteMode
{
    /// <summary>Requests go directly to the registrar host and port.</summary>
    Direct,

    /// <summary>Requests go through an outbound proxy.</summary>
    OutboundProxy,

    /// <summary>Bind to a local interface address.</summary>
    BindInterface,

    /// <summary>Provider-managed tunnel: SOCKS5.</summary>
    Socks5,

    /// <summary>Provider-managed tunnel: Outline.</summary>
    Outline,
}
