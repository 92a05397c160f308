/*
 * Four named button appearance variants; no behavior is defined here.
 */
namespace AlterPhone.UI;

public enum ButtonStyle
{
    Ghost,
    Soft,
    Solid,
    Outline,
}
