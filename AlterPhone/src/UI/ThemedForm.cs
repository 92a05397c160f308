/*
 * Base window that takes its font, colours and icon from Theme and follows palette changes while
 * open. The constructor subscribes to the static Theme.Changed event and Dispose removes the
 * handler, so closed forms are not kept alive by it. The dark title bar needs a window handle, so
 * it is set when the handle is created and reapplied on a theme change only if a handle already
 * exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AlterPhone.Platform;

namespace AlterPhone.UI;

/// <summary>
/// Base form: applies the palette, dark title bar (DWM), and custom font.
/// </summary>
public class ThemedForm : Form
{
    /// <summary>The application icon (embedded resource app.ico).</summary>
    public static readonly Lazy<Icon?> AppIcon = new(() =>
    {
        // Any failure to read the embedded icon yields null, and the form keeps no custom icon;
        // Lazy runs this once for all forms.
        try
        {
            using var s = typeof(ThemedForm).Assembly.GetManifestResourceStream("AlterPhone.Assets.app.ico");
            return s is null ? null : new Icon(s);
        }
        catch { return null; }
    });

    public ThemedForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Font = Theme.Font(9.5f);
        BackColor = Theme.P.Background;
        ForeColor = Theme.P.Text;
        Icon = AppIcon.Value;
        Theme.Changed += OnThemeChanged;
    }

    private void OnThemeChanged()
    {
        if (IsDisposed) return;
        BackColor = Theme.P.Background;
        ForeColor = Theme.P.Text;
        Theme.Style(this);
        if (IsHandleCreated) NativeMethods.SetDarkTitleBar(Handle, Theme.P.Dark);
        Invalidate(true);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        NativeMethods.SetDarkTitleBar(Handle, Theme.P.Dark);
    }

    protected override void OnLoad(EventArgs e)
    {
        Theme.Style(this);
        base.OnLoad(e);
    }

    protected override void Dispose(bool disposing)
    {
        Theme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }
}
