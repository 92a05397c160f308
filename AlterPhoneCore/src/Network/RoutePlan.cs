/*
 * Turns an account's route settings into a RoutePlan: the local address to bind, an optional
 * endpoint that SIP traffic is sent to, and a readable description. PlanAsync switches on the
 * route mode. Direct and adapter modes resolve the server only for TCP or TLS, proxy mode resolves
 * the configured proxy, and SOCKS5 or Outline hand off to the first registered ITunnelProvider of
 * that mode. Otherwise they throw RouteNotAvailableException. ResolveEndPointAsync turns target
 * strings into endpoints, and LocalAddresses supplies the IPv4 addresses used to check a bind
 * address. TunnelProviders is a shared static list, so providers must be added before planning.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SIPSorcery.SIP;
using AlterPhone.Core.Models;

namespace AlterPhone.Core.Network;

/// <summary>Результат подготовки маршрута: с какого адреса слать и куда адресован SIP-трафик.</summary>
public sealed record RoutePlan(IPAddress BindAddress, SIPEndPoint? OutboundProxy, string Description);

/// <summary>Маршрут аккаунта недоступен (нет адаптера, не заведён SOCKS-модуль и т.п.).</summary>
public sealed class RouteNotAvailableException : Exception
{
    public RouteNotAvailableException(string message) : base(message) { }
}

/// <summary>
/// Превращает маршрут аккаунта в RoutePlan для SIPSorcery. Туннели подключаются
/// через зарегистрированные реализации ITunnelProvider.
/// </summary>
public static class RoutePlanner
{
    /// <summary>Зарегистрированные туннели.</summary>
    public static List<ITunnelProvider> TunnelProviders { get; } = [];

    public static async Task<RoutePlan> PlanAsync(Account account, AppSettings settings, CancellationToken ct = default)
    {
        var route = account.Route;
        // The account's own transport wins over the network default; it decides both whether an
        // endpoint is resolved and which SIP protocol it carries.
        var transport = account.EffectiveTransport(settings);

        switch (route.Mode)
        {
            case RouteMode.Direct:
            {
                // Напрямую: без явного привязывания — ОС сама выберет исходящий адаптер.
                SIPEndPoint? direct = transport == SipTransport.Udp
                    ? null
                    : await ResolveEndPointAsync($"{account.Server}:{account.EffectivePort(settings)}", transport, ct);
                // IPAddress.Any means no explicit bind; with UDP the plan has no outbound endpoint
                // at all.
                return new RoutePlan(IPAddress.Any, direct, "Напрямую");
            }

            case RouteMode.OutboundProxy:
            {
                if (string.IsNullOrWhiteSpace(route.OutboundProxy))
                    throw new RouteNotAvailableException("Не указан адрес прокси-сервера SIP");
                // DNS failures here surface as their own exceptions, not as
                // RouteNotAvailableException.
                var proxy = await ResolveEndPointAsync(route.OutboundProxy, transport, ct);
                return new RoutePlan(IPAddress.Any, proxy, $"Через SIP-прокси {proxy.Address}:{proxy.Port}");
            }

            case RouteMode.BindInterface:
            {
                if (!IPAddress.TryParse(route.BindAddress, out var bind))
                    throw new RouteNotAvailableException("Не выбран локальный IP / сетевой адаптер");
                // Only IPv4 addresses of adapters that are up and not loopback are listed, so an
                // IPv6 or loopback bind address always fails this check.
                if (!LocalAddresses().Any(a => a.Address.Equals(bind)))
                    throw new RouteNotAvailableException($"Адрес {bind} сейчас не назначен ни одному адаптеру (VPN не подключён?)");
                SIPEndPoint? remote = transport == SipTransport.Udp
                    ? null
                    : await ResolveEndPointAsync($"{account.Server}:{account.EffectivePort(settings)}", transport, ct);
                return new RoutePlan(bind, remote, $"Через адаптер {bind}");
            }

            case RouteMode.Socks5:
            case RouteMode.Outline:
            {
                // When several providers share a mode, the one added first is used.
                var provider = TunnelProviders.FirstOrDefault(p => p.Mode == route.Mode);
                if (provider != null)
                    return await provider.StartAsync(account, ct);

                // Without a provider the saved settings are only inspected for the message: the
                // Outline key is unprotected and parsed just to show its host and port or its
                // parse error.
                var detail = route.Mode == RouteMode.Outline
                    ? OutlineKey.TryParse(Secrets.Unprotect(route.OutlineProtectedKey), out var k, out var err) ? $"ключ {k!.Host}:{k.Port} сохранён" : err
                    : string.IsNullOrWhiteSpace(route.SocksHost)
                        ? "не указан SOCKS5-сервер"
                        : $"{route.SocksHost}:{route.SocksPort} сохранён";
                throw new RouteNotAvailableException(
                    $"Маршрут «{(route.Mode == RouteMode.Outline ? "Outline" : "SOCKS5")}» подготовлен ({detail}), модуль туннеля появится в следующей версии");
            }

            default:
                throw new RouteNotAvailableException("Неизвестный тип маршрута");
        }
    }

    public static async Task<SIPEndPoint> ResolveEndPointAsync(string target, SipTransport transport, CancellationToken ct)
    {
        target = target.Trim();
        foreach (var scheme in new[] { "sip:", "sips:", "udp:", "tcp:", "tls:" })
            if (target.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                target = target[scheme.Length..];
        // URI parameters such as ";transport=tcp" are cut: the protocol comes from the account's transport.
        var semi = target.IndexOf(';');
        if (semi >= 0) target = target[..semi];

        var host = target;
        // Worked example: "sip:pbx:5080;transport=tcp" loses "sip:" and ";transport=tcp", leaving
        // "pbx:5080", so host is "pbx" and port 5080. Without a numeric suffix the whole text
        // stays the host and the port is 5061 for TLS, 5060 otherwise.
        int port = transport == SipTransport.Tls ? 5061 : 5060;
        var colon = target.LastIndexOf(':');
        if (colon > 0 && int.TryParse(target[(colon + 1)..], out var parsedPort))
        {
            host = target[..colon];
            port = parsedPort;
        }

        if (!IPAddress.TryParse(host, out var ip))
        {
            var addrs = await Dns.GetHostAddressesAsync(host);
            // The first IPv4 result is preferred; other families are used only when no IPv4
            // address came back.
            ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.First();
        }

        // Any transport other than TCP or TLS maps to UDP.
        var protocol = transport switch
        {
            SipTransport.Tcp => SIPProtocolsEnum.tcp,
            SipTransport.Tls => SIPProtocolsEnum.tls,
            _ => SIPProtocolsEnum.udp
        };
        return new SIPEndPoint(protocol, new IPEndPoint(ip, port));
    }

    public static List<(IPAddress Address, string Name)> LocalAddresses()
    {
        var result = new List<(IPAddress, string)>();
        // Errors while enumerating adapters are swallowed, returning whatever was collected so
        // far, possibly nothing, which makes adapter mode reject every address.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                        result.Add((ua.Address, nic.Name));
            }
        }
        catch { }
        return result;
    }
}
