/*
 * Turns a string into Base64 of its UTF-8 bytes and back; text that is not valid Base64 unprotects
 * to an empty string.
 */
using System.Text;

namespace AlterPhone.Core.Models;

/// <summary>Прототип: переопределяется платформой через Secrets.Protector.</summary>
public sealed class Base64Protector : ISecretProtector
{
    public string Protect(string plain) => Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));
    public string Unprotect(string protectedValue)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(protectedValue)); }
        catch { return ""; }
    }
}
