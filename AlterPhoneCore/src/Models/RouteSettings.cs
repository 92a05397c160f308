namespace AlterPhone.Core.Models;

/// <summary>Исходящий маршрут для аккаунта.</summary>
public sealed class RouteSettings
{
    public RouteMode Mode { get; set; }
    /// <summary>Адрес исходящего прокси, можно с транспортом: sip:proxy.example.com:5061;transport=tcp</summary>
    public string OutboundProxy { get; set; } = "";
    /// <summary>Локальный адрес для привязки сокета — выбор сетевого интерфейса.</summary>
    public string BindAddress { get; set; } = "";

    /// <summary>SOCKS5-сервер.</summary>
    public string SocksHost { get; set; } = "";
    /// <summary>
    /// 1080 is the standard SOCKS port.
    /// </summary>
    public int SocksPort { get; set; } = 1080;
    public string SocksUsername { get; set; } = "";
    public string SocksProtectedPassword { get; set; } = "";

    public string OutlineProtectedKey { get; set; } = "";

    /// <summary>
    /// A shallow copy is enough for the string and int members, since strings are immutable.
    /// </summary>
    public RouteSettings Clone() => (RouteSettings)MemberwiseClone();
}
