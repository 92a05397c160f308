/*
 * Lists call directions, with Missed as a third value beside the other two.
 */
namespace AlterPhone.Core.History;

/// <summary>Call direction.</summary>
public enum CallDirection
{
    Outgoing,
    Incoming,
    Missed,
}
