namespace AlterPhone.UI;

/// <summary>Мелкие расширения контролов: безопасный переход в поток UI и защита от вызова до/после HandleCreated.</summary>
internal static class ControlExtensions
{
    /// <summary>
    /// Выполняет действие в потоке UI: из другого потока — асинхронно через BeginInvoke, иначе сразу.
    /// Если контрол уничтожен или его дескриптор ещё не создан — действие молча пропускается.
    /// </summary>
    public static void UI(this Control control, Action action)
    {
        // Without a live handle there is no UI thread to marshal to, so the action is dropped.
        if (control.IsDisposed || !control.IsHandleCreated) { return; }
        if (control.InvokeRequired)
        {
            // BeginInvoke returns without waiting, so exceptions thrown by the action surface on
            // the UI thread, not in the caller.
            try { control.BeginInvoke(action); }
            catch (InvalidOperationException)
            {
                // гонка жизненного цикла между IsHandleCreated и вызовом: событие всё равно некому обработать
            }
        }
        else { action(); }
    }
}
