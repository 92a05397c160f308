/*
 * Checks REGISTER handling against the SIP server: registration over UDP, TCP and TLS, refusal of
 * an untrusted TLS certificate, a wrong password, unregistering on stop, outbound-proxy and
 * bound-interface routing, and the SIP message log. Each test starts a single Phone for an
 * extension and watches its Client's State and StatusText. The stop test uses a second phone to
 * confirm the server dropped the binding.
 */
using System.Net;
using AlterPhone.Core;
using AlterPhone.Core.Models;
using AlterPhone.Core.Network;
using AlterPhone.Core.Sip;

namespace AlterPhone.Tests.Sip;

[Collection(SipCollection.Name)]
public class RegistrationTests
{
    [Theory]
    [InlineData(SipTransport.Udp)]
    [InlineData(SipTransport.Tcp)]
    [InlineData(SipTransport.Tls)]
    public async Task RegistersOverEachTransport(SipTransport transport)
    {
        await using var phone = await Phone.StartAsync("101", transport);
        await phone.Registered();
        Assert.Equal("В сети", phone.Client.StatusText);
    }

    [Fact]
    public async Task TlsServerWithAnUntrustedCertificateIsRefused()
    {
        // The same TLS transport pointed at port 5062 must end in Failed, with the TLS handshake's
        // own error text as the status.
        await using var phone = await Phone.StartAsync("101", SipTransport.Tls, s => s.Network.DefaultPort = 5062);
        await Phone.Until(() => phone.Client.State == RegistrationState.Failed);
        Assert.StartsWith("Authentication failed", phone.Client.StatusText);
    }

    [Fact]
    public async Task WrongPasswordIsReported()
    {
        // Only the password is changed, so the distinct status text shows the server's auth
        // challenge was rejected rather than the server being unreachable.
        await using var phone = await Phone.StartAsync("101", setup: s => s.Accounts[0].Password = "wrong");
        await Phone.Until(() => phone.Client.State == RegistrationState.Failed);
        Assert.Equal("Неверный логин или пароль", phone.Client.StatusText);
    }

    [Fact]
    public async Task StoppingUnregisters()
    {
        await using var a = await Phone.StartAsync("101");
        await using var b = await Phone.StartAsync("102");
        await Task.WhenAll(a.Registered(), b.Registered());
        // After StopAsync the server must no longer know 101, so b's call to it ends with the
        // not-found reason instead of ringing.
        await a.Client.StopAsync();
        var call = await b.Manager.DialAsync(b.Account.Id, "101");
        Assert.Equal("Номер не найден", call!.EndReason);
    }

    /// <summary>Through an outbound proxy the server's own name is never resolved; a bound local interface sends from its address.</summary>
    [Theory]
    [InlineData(RouteMode.OutboundProxy, "127.0.0.1:5060")]
    [InlineData(RouteMode.OutboundProxy, "sip:127.0.0.1:5060;transport=tcp")]
    [InlineData(RouteMode.BindInterface, "")]
    public async Task RoutesRegisterThroughKamailio(RouteMode mode, string proxy)
    {
        // .ci/run gives an adapter the address 127.0.0.2, so the bound route stays on loopback.
        var bind = RoutePlanner.LocalAddresses().Select(a => a.Address).FirstOrDefault(IPAddress.IsLoopback)?.ToString();
        // The first loopback address among the local interfaces is used. The null-coalescing below
        // only satisfies the compiler, since the assert has already failed on null.
        Assert.NotNull(bind);
        // The proxy is given both as a bare host:port and as a SIP URI that carries its own
        // transport parameter. Both forms must be parsed.
        await using var phone = await Phone.StartAsync("103", setup: s =>
        {
            var a = s.Accounts[0];
            a.Route.Mode = mode;
            a.Route.OutboundProxy = proxy;
            a.Route.BindAddress = bind ?? "";
            // Through the proxy the server name is set to a ".invalid" host, which never resolves.
            // A successful registration therefore proves the REGISTER was sent only via the proxy.
            if (mode == RouteMode.OutboundProxy) a.Server = "pbx.invalid";
        });
        await phone.Registered();
    }

    [Fact]
    public async Task SipLogWritesMessages()
    {
        // The phone is disposed before the log is read, so the log file is complete when opened.
        await using (var phone = await Phone.StartAsync("104", setup: s => s.Network.SipLog = true))
            await phone.Registered();
        // Single requires exactly one sip-*.log file in the logs directory. It must hold both the
        // outgoing REGISTER and the server's 200 OK.
        var log = File.ReadAllText(Directory.GetFiles(AppPaths.LogsDir, "sip-*.log").Single());
        Assert.Contains("REGISTER sip:127.0.0.1 SIP/2.0", log);
        Assert.Contains("SIP/2.0 200 OK", log);
    }
}
