namespace AlterPhone.Platform;

public enum HotkeyAction { Answer, Hangup, ToggleMute, ShowWindow }

/// <summary>Глобальные горячие клавиши: сочетание, строка подсказки и действие.</summary>
public static class GlobalHotkeys
{
    /// <summary>Keys holds the key together with its modifiers (Keys.Control | Keys.Alt | …).</summary>
    public static readonly (Keys Keys, string Help, HotkeyAction Action)[] Map =
    [
        (Keys.Control | Keys.Alt | Keys.A, "Ctrl+Alt+A — ответить на входящий", HotkeyAction.Answer),
        (Keys.Control | Keys.Alt | Keys.E, "Ctrl+Alt+E — завершить или отклонить вызов", HotkeyAction.Hangup),
        (Keys.Control | Keys.Alt | Keys.M, "Ctrl+Alt+M — выключить/включить микрофон", HotkeyAction.ToggleMute),
        (Keys.Control | Keys.Alt | Keys.P, "Ctrl+Alt+P — показать окно AlterPhone", HotkeyAction.ShowWindow),
    ];
}
