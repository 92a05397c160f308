using System.Threading;
using System.Threading.Tasks;
using AlterPhone.Core.Models;

namespace AlterPhone.Core.Network;

/// <summary>
/// A local SOCKS5/Outline tunnel provider for an account.
/// </summary>
public interface ITunnelProvider
{
    RouteMode Mode { get; }
    Task<RoutePlan> StartAsync(Account account, CancellationToken ct);
    /// <summary>
    /// Stop is keyed by the account, not by the plan StartAsync returned.
    /// </summary>
    Task StopAsync(Account account);
}
