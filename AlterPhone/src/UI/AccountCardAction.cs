/*
 * Actions on an account card: select, make main, reorder, delete.
 */
namespace AlterPhone.UI;

public enum AccountCardAction
{
    Select,
    MakeMain,
    MoveUp,
    MoveDown,
    Delete,
}
