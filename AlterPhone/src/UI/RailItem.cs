/*
 * Immutable display data for one account entry with call flag.
 */
namespace AlterPhone.UI;

public sealed record RailItem(Guid Id, string Initials, Color Color, Color Status, string Tooltip, bool HasCall);
