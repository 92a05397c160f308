/*
 * Has two values; Dark, the first member, is the zero default.
 */
namespace AlterPhone.Core.Models;

/// <summary>Window theme.</summary>
public enum ThemeMode
{
    Dark,
    Light,
}
