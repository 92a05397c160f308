using System.Text;
using AlterPhone.Core.Models;
using AlterPhone.Core.Network;

namespace AlterPhone.Tests.Core;

public class RouteTests
{
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Theory]
    [InlineData("sip002", "chacha20-ietf-poly1305|pa:ss@|example.org|8388|Мой сервер")]
    [InlineData("legacy", "aes-256-gcm|pw?|::1|443|")]
    [InlineData("", "!ключ не указан")]
    [InlineData("http://example.org", "!ключ должен начинаться с ss://")]
    [InlineData("ss://bm90LWJhc2U2NA@example.org:80", "!не удалось разобрать ключ Outline")]
    [InlineData("ss://YWVzLTI1Ni1nY206cHc@example.org:notaport", "!не удалось разобрать ключ Outline")]
    public void OutlineKeyParses(string key, string expected)
    {
        key = key switch
        {
            // URL-safe base64 without padding, a plugin query, a percent-encoded name
            "sip002" => " ss://" + B64("chacha20-ietf-poly1305:pa:ss@").TrimEnd('=').Replace('+', '-').Replace('/', '_') + "@example.org:8388/?plugin=x#%D0%9C%D0%BE%D0%B9%20%D1%81%D0%B5%D1%80%D0%B2%D0%B5%D1%80",
            // standard base64 holding a '/'
            "legacy" => "SS://" + B64("aes-256-gcm:pw?@[::1]:443"),
            _ => key,
        };
        var ok = OutlineKey.TryParse(key, out var k, out var error);
        Assert.Equal(expected, ok ? $"{k!.Method}|{k.Password}|{k.Host}|{k.Port}|{k.Name}" : "!" + error);
    }

    [Theory]
    [InlineData(RouteMode.OutboundProxy, "", "Не указан адрес прокси-сервера SIP")]
    [InlineData(RouteMode.BindInterface, "", "Не выбран локальный IP / сетевой адаптер")]
    [InlineData(RouteMode.BindInterface, "127.0.0.1", "Адрес 127.0.0.1 сейчас не назначен ни одному адаптеру (VPN не подключён?)")]
    [InlineData(RouteMode.Socks5, "", "Маршрут «SOCKS5» подготовлен (не указан SOCKS5-сервер), модуль туннеля появится в следующей версии")]
    [InlineData(RouteMode.Socks5, "socks.example", "Маршрут «SOCKS5» подготовлен (socks.example:1080 сохранён), модуль туннеля появится в следующей версии")]
    [InlineData(RouteMode.Outline, "ss://YWVzLTI1Ni1nY206cHc@vpn.example:443", "Маршрут «Outline» подготовлен (ключ vpn.example:443 сохранён), модуль туннеля появится в следующей версии")]
    [InlineData(RouteMode.Outline, "", "Маршрут «Outline» подготовлен (ключ не указан), модуль туннеля появится в следующей версии")]
    [InlineData((RouteMode)42, "", "Неизвестный тип маршрута")]
    public async Task PlanRefusesRoutesItCannotUse(RouteMode mode, string value, string error)
    {
        var account = new Account { Username = "2016", Server = "pbx.example" };
        // One value fills the bind address, the SOCKS host and the protected Outline key, so
        // whichever mode is tested finds its own field set.
        account.Route = new RouteSettings { Mode = mode, BindAddress = value, SocksHost = value, OutlineProtectedKey = Secrets.Protect(value) };
        var e = await Assert.ThrowsAsync<RouteNotAvailableException>(() => RoutePlanner.PlanAsync(account, new AppSettings()));
        Assert.Equal(error, e.Message);
    }
}
