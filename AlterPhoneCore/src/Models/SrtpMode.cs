/*
 * Lists SRTP modes; Off, the first member, is the zero default.
 */
namespace AlterPhone.Core.Models;

public enum SrtpMode
{
    Off,
    BestEffort,
    Required,
}
