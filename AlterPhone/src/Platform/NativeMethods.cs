using System.Runtime.InteropServices;

namespace AlterPhone.Platform;

internal static class NativeMethods
{
    /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE (Windows 10 20H1 and later).</summary>
    private const int DwmUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    /// <summary>Per-monitor v2 DPI awareness (what SetHighDpiMode sets on newer .NET); no-op without it.</summary>
    public static void SetHighDpiMode()
    {
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
    private static extern bool RegisterHotKeyNative(IntPtr hwnd, int id, int modifiers, int vk);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool UnregisterHotKeyNative(IntPtr hwnd, int id);

    /// <summary>Глобальная клавиша на окне (WM_HOTKEY с этим id). Без user32 (Mono) — false.</summary>
    public static bool RegisterHotKey(IntPtr handle, int id, Keys keys)
    {
        // MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4.
        var modifiers = ((keys & Keys.Alt) != 0 ? 1 : 0) | ((keys & Keys.Control) != 0 ? 2 : 0) | ((keys & Keys.Shift) != 0 ? 4 : 0);
        try { return RegisterHotKeyNative(handle, id, modifiers, (int)(keys & Keys.KeyCode)); }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public static void UnregisterHotKey(IntPtr handle, int id)
    {
        try { UnregisterHotKeyNative(handle, id); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Тёмный заголовок окна. Без DWM (Mono, старые Windows) ничего не делает.</summary>
    public static void SetDarkTitleBar(IntPtr handle, bool dark)
    {
        var value = dark ? 1 : 0;
        try { DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int)); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
