namespace AlterPhone.Core.Models;

/// <summary>Encrypts and decrypts stored secrets such as account passwords.</summary>
public interface ISecretProtector
{
    string Protect(string plain);
    /// <summary>
    /// Takes a value produced by Protect.
    /// </summary>
    string Unprotect(string protectedValue);
}
