/*
 * Owns one SIP account's connection. StartAsync tears down any earlier run, plans a route to the
 * server, opens a UDP, TCP or TLS transport on the chosen local address, and starts a registration
 * agent whose events drive State and StatusText. The same transport answers out-of-dialog OPTIONS
 * and hands new INVITEs to IncomingInvite subscribers. Calls then go through user agents from
 * CreateUserAgent, with addresses from BuildDestination and BuildCallDescriptor. StopAsync cancels
 * a pending start, stops the registration and shuts the transport, so StartAsync can be called
 * again to reconnect, and every state change raises StateChanged.
 */
using System.Net;
using System.Net.Security;
using AlterPhone.Core.Models;
using AlterPhone.Core.Network;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace AlterPhone.Core.Sip;

/// <summary>
/// Работает с одним SIP-аккаунтом: транспорт, регистрация и приём входящих INVITE.
/// Исходящие вызовы строятся отсюда же, но сами вызовы ведёт <c>CallManager</c>.
/// </summary>
public sealed class SipAccountClient : IAsyncDisposable
{
    private SIPRegistrationUserAgent? _registration;
    private AppSettings _settings;
    /// <summary>
    /// Cancels the route planning of a StartAsync still in progress when StopAsync runs.
    /// </summary>
    private CancellationTokenSource? _startCts;

    public Account Account { get; private set; }
    public SIPTransport? Transport { get; private set; }
    public SIPEndPoint? OutboundProxy { get; private set; }
    public RegistrationState State { get; private set; } = RegistrationState.Disabled;
    public string StatusText { get; private set; } = "Отключён";
    /// <summary>IP, сообщённый серверу. Имеет значение, когда телефон за NAT.</summary>
    public IPAddress BindAddress { get; private set; } = IPAddress.Any;
    /// <summary>Описание выбранного пути до сервера.</summary>
    public string RouteDescription { get; private set; } = "";
    public DateTime? RegisteredAt { get; private set; }

    public event Action<SipAccountClient>? StateChanged;
    public event Action<SipAccountClient, SIPRequest>? IncomingInvite;

    public SipAccountClient(Account account, AppSettings settings)
    {
        // Works on account.Clone() rather than the passed instance, while _settings is read on
        // every start for route, port and expiry.
        Account = account.Clone();
        _settings = settings;
    }

    public SipTransport TransportKind => Account.EffectiveTransport(_settings);

    /// <summary>Поднять транспорт и зарегистрироваться на сервере.</summary>
    public async Task StartAsync()
    {
        // Called without unregister, so a restart does not send REGISTER with expires=0 right
        // before registering again.
        await StopAsync(unregister: false);

        if (!Account.Enabled)
        {
            SetState(RegistrationState.Disabled, "Выключен");
            return;
        }

        _startCts = new CancellationTokenSource();
        SetState(RegistrationState.Connecting, "Подключение…");

        // Куда и через кого идти до сервера — прямо, через прокси или VPN.
        // Разбор имени сервера внутри может занять секунды.
        RoutePlan route;
        try
        {
            route = await RoutePlanner.PlanAsync(
                Account, _settings, _startCts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (RouteNotAvailableException ex)
        {
            SetState(RegistrationState.Failed, ex.Message);
            return;
        }
        catch (Exception ex)
        {
            SetState(RegistrationState.Failed, "Сервер не найден: " + ex.Message);
            return;
        }

        BindAddress = route.BindAddress;
        OutboundProxy = route.OutboundProxy;
        RouteDescription = route.Description;

        SIPTransport? transport = null;
        try
        {
            transport = new SIPTransport();
            // Listens on the address chosen by the route plan and on the configured local SIP
            // port.
            var listen = new IPEndPoint(route.BindAddress, _settings.Network.LocalSipPort);
            switch (TransportKind)
            {
                case SipTransport.Tcp:
                    transport.AddSIPChannel(new SIPTCPChannel(listen));
                    break;
                case SipTransport.Tls:
                    // Сертификат сервера должен быть доверенным и выданным на его адрес.
                    transport.AddSIPChannel(new SIPTLSChannel(listen, false, (_, _, _, errors) => errors == SslPolicyErrors.None));
                    break;
                default:
                    transport.AddSIPChannel(new SIPUDPChannel(listen));
                    break;
            }
            Transport = transport;
        }
        catch (Exception ex)
        {
            // Shuts down a half-built transport; Transport stays null, so CreateUserAgent throws
            // and RespondAsync sends nothing.
            transport?.Shutdown();
            SetState(RegistrationState.Failed, "Не удалось открыть порт: " + ex.Message);
            return;
        }

        SipLogger.Attach(Transport, Account.Title);

        // Subscribed before the registration agent starts, so server requests that arrive during
        // registration already reach OnRequestAsync.
        Transport.SIPTransportRequestReceived += OnRequestAsync;

        string username = Account.Username.Trim();
        string server = Account.Server.Trim();
        // The address of record username@server is the registration owner.
        var owner = SIPURI.ParseSIPURIRelaxed($"{username}@{server}");
        // Scheme and protocol follow the transport: sips with tls for TLS, otherwise sip with tcp
        // or udp.
        var localUri = new SIPURI(
            username,
            "0.0.0.0:0",
            null,
            TransportKind == SipTransport.Tls ? SIPSchemesEnum.sips : SIPSchemesEnum.sip,
            TransportKind switch
            {
                SipTransport.Tcp => SIPProtocolsEnum.tcp,
                SipTransport.Tls => SIPProtocolsEnum.tls,
                _ => SIPProtocolsEnum.udp
            });

        // REGISTER goes to RegistrarHost with the effective auth username. A configured expiry of
        // 30 is raised to 60, while 3600 passes unchanged.
        _registration = new SIPRegistrationUserAgent(
            Transport,
            OutboundProxy,
            owner,
            Account.EffectiveAuthUsername.Trim(),
            Account.Password,
            null,
            RegistrarHost,
            localUri,
            // Слишком короткий срок регистрации сервер отвергает ответом 423,
            // и регистрация не проходит вовсе, хотя логин и пароль верные.
            Math.Max(60, _settings.Network.RegisterExpiry));

        // Each registration event only maps onto State and StatusText. A temporary failure gets a
        // retry suffix after the Describe text, and the other failures show Describe alone.
        _registration.RegistrationSuccessful += (_, _) =>
        {
            RegisteredAt = DateTime.Now;
            SetState(RegistrationState.Registered, "В сети");
        };
        _registration.RegistrationTemporaryFailure += (_, resp, err) =>
            SetState(RegistrationState.Failed, Describe(err, resp) + " — повтор…");
        _registration.RegistrationFailed += (_, resp, err) =>
            SetState(RegistrationState.Failed, Describe(err, resp));
        _registration.RegistrationRemoved += (_, _) =>
            SetState(RegistrationState.Failed, "Регистрация снята сервером");

        _registration.Start();
    }

    /// <summary>Куда слать REGISTER. На 5060 порт опущен.</summary>
    private string RegistrarHost
    {
        get
        {
            // For example, port 5060 gives "host" and port 5080 gives "host:5080".
            int port = Account.EffectivePort(_settings);
            string host = Account.Server.Trim();
            return port == 5060 ? host : $"{host}:{port}";
        }
    }

    /// <summary>Отменить регистрацию и закрыть транспорт.</summary>
    public async Task StopAsync(bool unregister = true)
    {
        _startCts?.Cancel();

        // The field is cleared before the agent is stopped, so a repeated StopAsync finds no
        // registration to stop.
        var reg = _registration;
        _registration = null;
        if (reg is not null)
        {
            try
            {
                reg.Stop(unregister);   // при unregister сам шлёт REGISTER c expires=0
                // Дождаться отправки: сразу закрой транспорт — и REGISTER не уйдёт.
                if (unregister) await Task.Delay(250);
            }
            catch { }
        }

        var transport = Transport;
        Transport = null;
        if (transport is not null)
        {
            // The handler is removed before shutdown, so this transport no longer feeds
            // OnRequestAsync.
            transport.SIPTransportRequestReceived -= OnRequestAsync;
            try { transport.Shutdown(); } catch { }
        }

        // The final text tells an enabled but disconnected account apart from one that is switched
        // off.
        RegisteredAt = null;
        SetState(RegistrationState.Disabled, Account.Enabled ? "Отключён" : "Выключен");
    }

    /// <summary>Входящие запросы на порту: ждём INVITE, на всё остальное отвечаем как надо.</summary>
    private async Task OnRequestAsync(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPRequest request)
    {
        // In-dialog (ответ на INVITE, BYE и прочее) — за него отвечает вызов сам.
        if (request.Header.To?.ToTag is not null || Transport is null)
            return;

        // Out-of-dialog methods other than OPTIONS and INVITE get no response from this handler.
        if (request.Method == SIPMethodsEnum.OPTIONS)
        {
            // Сервер проверяет, что UDP-канал открыт, присылая OPTIONS: без ответа
            // он отключает входящие, хотя исходящие звонки идут.
            await Transport.SendResponseAsync(
                SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
        }
        else if (request.Method == SIPMethodsEnum.INVITE)
        {
            // With no IncomingInvite subscriber, the INVITE is refused with 480. Otherwise nothing
            // is sent here, and answering is left to the subscriber, for example through
            // RespondAsync.
            if (IncomingInvite is null)
                await Transport.SendResponseAsync(
                    SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.TemporarilyUnavailable, null));
            else
                IncomingInvite(this, request);
        }
    }

    /// <summary>Отправить простой финальный ответ на входящий INVITE.</summary>
    public async Task RespondAsync(SIPRequest request, SIPResponseStatusCodesEnum status)
    {
        // Does nothing when the account has no open transport.
        if (Transport is not null)
            await Transport.SendResponseAsync(SIPResponse.GetResponse(request, status, null));
    }

    /// <summary>
    /// Создаёт user-agent на этом аккаунте, чтобы вести через него диалог.
    /// Владелец диалога отвечает за его освобождение.
    /// </summary>
    public SIPUserAgent CreateUserAgent()
    {
        if (Transport is null)
            throw new InvalidOperationException("Аккаунт не подключён");
        // The agent shares this account's transport and outbound proxy.
        return new SIPUserAgent(Transport, OutboundProxy, false);
    }

    /// <summary>
    /// Превращает то, что ввёл пользователь, в полноценный Request-URI.
    /// Принимаются: "100", "100@домен", "sip:..." или "sips:...".
    /// Номер без домена дополняется адресом сервера аккаунта.
    /// </summary>
    public string BuildDestination(string target)
    {
        target = target.Trim();
        // Full sip: or sips: URIs pass through untouched, and user@domain only gets the sip:
        // prefix, whatever the transport.
        if (target.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
            target.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            return target;

        if (target.Contains('@'))
            return "sip:" + target;

        int port = Account.EffectivePort(_settings);
        // The port is dropped only for 5060 on non-TLS transports. "100" over UDP on 5060 gives
        // "sip:100@host", over TCP on 5060 "sip:100@host;transport=tcp", and over TLS on 5061
        // "sips:100@host:5061;transport=tls".
        string hostPort = port == 5060 && TransportKind != SipTransport.Tls
            ? Account.Server.Trim()
            : $"{Account.Server.Trim()}:{port}";

        string scheme = TransportKind == SipTransport.Tls ? "sips" : "sip";
        string param = TransportKind == SipTransport.Udp ? "" : ";transport=" + TransportKind.ToString().ToLowerInvariant();
        return $"{scheme}:{target}@{hostPort}{param}";
    }

    public SIPCallDescriptor BuildCallDescriptor(string destination)
    {
        string username = Account.Username.Trim();
        string server = Account.Server.Trim();
        // A blank DisplayName leaves the From header without a display name.
        var from = new SIPFromHeader(
            string.IsNullOrWhiteSpace(Account.DisplayName) ? null : Account.DisplayName.Trim(),
            SIPURI.ParseSIPURIRelaxed($"{username}@{server}"),
            null);
        string fromHeader = from.ToString();

        // The destination serves as both the request URI and the To header, and the effective auth
        // username is passed separately from the From username.
        return new SIPCallDescriptor(
            username,
            Account.Password,
            destination,
            fromHeader,
            destination,
            null,
            null,
            Account.EffectiveAuthUsername.Trim(),
            SIPCallDirection.Out,
            "application/sdp",
            null,
            null);
    }

    /// <summary>Фраза ошибки, понятная человеку.</summary>
    public static string Describe(string? error, SIPResponse? resp)
    {
        // A SIP response takes precedence over the error text. Unmapped codes show as number plus
        // reason phrase, for example "488 Not Acceptable Here".
        if (resp is not null)
        {
            return resp.Status switch
            {
                SIPResponseStatusCodesEnum.Unauthorised or
                SIPResponseStatusCodesEnum.Forbidden or
                SIPResponseStatusCodesEnum.ProxyAuthenticationRequired => "Неверный логин или пароль",
                SIPResponseStatusCodesEnum.NotFound => "Номер не найден",
                SIPResponseStatusCodesEnum.BusyHere or SIPResponseStatusCodesEnum.BusyEverywhere => "Абонент занят",
                SIPResponseStatusCodesEnum.Decline => "Абонент отклонил вызов",
                SIPResponseStatusCodesEnum.TemporarilyUnavailable => "Абонент недоступен",
                SIPResponseStatusCodesEnum.RequestTerminated => "Вызов отменён",
                SIPResponseStatusCodesEnum.RequestTimeout => "Нет ответа",
                SIPResponseStatusCodesEnum.ServiceUnavailable => "Сервис недоступен",
                _ => $"{(int)resp.Status} {resp.ReasonPhrase}"
            };
        }
        // With no response, blank error text means the server was never reached, and text
        // containing "timed out" means it did not reply; any other text is shown as is.
        if (string.IsNullOrWhiteSpace(error)) return "Нет связи с сервером";
        if (error.Contains("timed out", StringComparison.OrdinalIgnoreCase)) return "Сервер не отвечает";
        return error;
    }

    /// <summary>
    /// StateChanged fires synchronously on whichever thread calls SetState, including inside the
    /// registration agent's event handlers.
    /// </summary>
    private void SetState(RegistrationState state, string text)
    {
        State = state;
        StatusText = text;
        StateChanged?.Invoke(this);
    }

    /// <summary>
    /// Disposal always unregisters, unlike the restart at the start of StartAsync.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync(unregister: true);
}
