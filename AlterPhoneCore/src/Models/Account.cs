using System.Text.Json.Serialization;

namespace AlterPhone.Core.Models;

public sealed class Account
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Своё название для понятности, например «Работа»; если пусто — подставляется логин@сервер.</summary>
    public string Label { get; set; } = "";

    /// <summary>Отображаемое имя при звонках наружу.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Логин (Extension), именно с ним подключается аккаунт.</summary>
    public string Username { get; set; } = "";

    /// <summary>Имя для авторизации, если отличается от логина.</summary>
    public string AuthUsername { get; set; } = "";

    /// <summary>Пароль в защищённом виде; обращаться через свойство Password.</summary>
    public string ProtectedPassword { get; set; } = "";

    /// <summary>
    /// Only ProtectedPassword is serialized. Each read decrypts it, and each write protects the new
    /// value again.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        get => Secrets.Unprotect(ProtectedPassword);
        set => ProtectedPassword = Secrets.Protect(value);
    }

    /// <summary>Хост или IP сервера.</summary>
    public string Server { get; set; } = "";

    [JsonIgnore]
    public string Title => string.IsNullOrWhiteSpace(Label) ? $"{Username}@{Server}" : Label;

    [JsonIgnore]
    public string EffectiveAuthUsername => string.IsNullOrWhiteSpace(AuthUsername) ? Username : AuthUsername;

    public bool Enabled { get; set; } = true;

    /// <summary>Переопределение порта; null — использовать общий из сетевых настроек.</summary>
    public int? Port { get; set; }

    /// <summary>Переопределение транспорта; null — использовать общий из сетевых настроек.</summary>
    public SipTransport? Transport { get; set; }

    /// <summary>Индекс цвета аккаунта, чтобы карточки разных аккаунтов различались на глаз.</summary>
    public int ColorIndex { get; set; }

    public RouteSettings Route { get; set; } = new();

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// A null port, or one outside 1..65535, falls back to the shared default port.
    /// </summary>
    public int EffectivePort(AppSettings settings) =>
        Port is > 0 and <= 65535 ? (int)Port : settings.Network.DefaultPort;

    public SipTransport EffectiveTransport(AppSettings settings) =>
        Transport ?? settings.Network.DefaultTransport;

    /// <summary>
    /// Two initials come from the first two parts. The first part must start with a letter, and the
    /// second with a letter or digit. "john.smith" gives "JS", "bob" gives "BOB", and "alice" gives
    /// "AL".
    /// </summary>
    public string Initials
    {
        get
        {
            var source = !string.IsNullOrWhiteSpace(Label) ? Label : Username;
            var parts = source.Split([' ', '_', '-', '.', '@'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && char.IsLetter(parts[0][0]) && char.IsLetterOrDigit(parts[1][0]))
                return (parts[0][..1] + parts[1][..1]).ToUpperInvariant();
            return source.Length > 3 ? source[..2].ToUpperInvariant() : source.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Id and CreatedAt are kept. Route is cloned so that editing the copy's route leaves the
    /// original untouched.
    /// </summary>
    public Account Clone()
    {
        var copy = (Account)MemberwiseClone();
        copy.Route = Route.Clone();
        return copy;
    }
}
