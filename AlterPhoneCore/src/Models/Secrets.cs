namespace AlterPhone.Core.Models;

public static class Secrets
{
    public static ISecretProtector Protector { get; set; } = new Base64Protector();

    /// <summary>
    /// Empty values never reach the protector, and a failure to unprotect yields "".
    /// </summary>
    public static string Protect(string plain) => string.IsNullOrEmpty(plain) ? "" : Protector.Protect(plain);
    public static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        try { return Protector.Unprotect(value); }
        catch { return ""; }
    }
}
