/*
 * Lists the four registration states; Disabled is the zero default.
 */
namespace AlterPhone.Core.Sip;

public enum RegistrationState
{
    Disabled,
    Connecting,
    Registered,
    Failed,
}
