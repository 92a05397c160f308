/*
 * Named fills from page background to card, plus transparent.
 */
namespace AlterPhone.UI;

public enum Fill
{
    Background,
    Surface,
    SurfaceAlt,
    Card,
    Transparent,
}
