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

    /// <summary>Тёмный заголовок окна. Без DWM (Mono, старые Windows) ничего не делает.</summary>
    public static void SetDarkTitleBar(IntPtr handle, bool dark)
    {
        var value = dark ? 1 : 0;
        try { DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int)); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
