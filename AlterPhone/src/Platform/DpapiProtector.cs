/*
 * Wraps DPAPI in the string form ISecretProtector needs: UTF-8 bytes in, Base64 out, with no extra
 * entropy. Unprotect undoes both steps and throws on malformed Base64 or on data protected by
 * another user.
 */
using System.Security.Cryptography;
using System.Text;
using AlterPhone.Core.Models;

namespace AlterPhone.Platform;

/// <summary>Секреты шифруются DPAPI для текущего пользователя Windows; хранится Base64.</summary>
public sealed class DpapiProtector : ISecretProtector
{
    public string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedValue) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.CurrentUser));
}
