/*
 * Offers a newer version and lets the user install it, skip it or put it off; the caller reads
 * Choice and InstallerPath once the dialog has closed. Install runs InstallAsync, which hands the
 * download to UpdateService on a pool thread and shows its progress in the status label. On
 * success, InstallAsync sets Choice and closes the form. Closing the form at any time cancels the
 * shared token, which stops a download still running.
 */
using AlterPhone.Core.Updates;

namespace AlterPhone.UI;

/// <summary>
/// Предложение обновиться: «Установить» скачивает установщик со сверкой контрольной суммы,
/// «Пропустить» запоминает версию (у обязательного обновления этой кнопки нет), «Позже» закрывает.
/// </summary>
public sealed class UpdateDialog : ThemedForm
{
    /// <summary>
    /// Changed only by the Skip button and by a finished download; every other way of closing
    /// leaves it as it was.
    /// </summary>
    public UpdateChoice Choice { get; private set; }

    /// <summary>The downloaded, checked installer; set only with Choice Install.</summary>
    public string? InstallerPath { get; private set; }

    private readonly UpdateService _updates;
    private readonly UpdateManifest _manifest;
    private readonly TextLabel _status;
    private readonly FlatButton _install, _skip, _later;
    private readonly CancellationTokenSource _cts = new();

    public UpdateDialog(UpdateService updates, UpdateManifest manifest, Version current)
    {
        _updates = updates;
        _manifest = manifest;
        Text = "Обновление — AlterPhone";
        ClientSize = new Size(440, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        var title = new TextLabel
        {
            Value = "Доступна версия " + manifest.ParsedVersion.ToString(3), FontSize = 14f, FontStyle = FontStyle.Bold,
            Bounds = new Rectangle(20, 16, 400, 30),
        };
        var note = new TextLabel
        {
            Value = "У вас версия " + current.ToString(3) + (manifest.Mandatory ? ". Это обязательное обновление." : "."),
            Tone = p => manifest.Mandatory ? p.Amber : p.Muted, Bounds = new Rectangle(20, 50, 400, 22),
        };
        _status = new TextLabel { Tone = p => p.Muted, FontSize = 9f, Wrap = true, Bounds = new Rectangle(20, 78, 400, 44) };
        _install = new FlatButton { Caption = "Установить", Glyph = Glyph.Download, Style = ButtonStyle.Solid, Radius = 10, Bounds = new Rectangle(20, 140, 140, 38) };
        // Hidden for a mandatory update, so the only ways out are installing or Later.
        _skip = new FlatButton { Caption = "Пропустить", Style = ButtonStyle.Soft, Radius = 10, Bounds = new Rectangle(170, 140, 120, 38), Visible = !manifest.Mandatory };
        _later = new FlatButton { Caption = "Позже", Style = ButtonStyle.Soft, Radius = 10, Bounds = new Rectangle(300, 140, 120, 38) };
        Controls.AddRange(new Control[] { title, note, _status, _install, _skip, _later });

        _install.Click += async (_, _) => await InstallAsync();
        _skip.Click += (_, _) => { Choice = UpdateChoice.Skip; Close(); };
        _later.Click += (_, _) => Close();
        // Closing during a download cancels it; Choice stays Later.
        FormClosed += (_, _) => _cts.Cancel();
    }

    /// <summary>
    /// Downloads and checks the installer. On success Choice becomes Install and the dialog
    /// closes; on failure the error is shown and the buttons are offered again.
    /// </summary>
    internal async Task InstallAsync()
    {
        // Later stays enabled, so the user can still close the dialog and so cancel the download.
        _install.Enabled = _skip.Enabled = false;
        _status.Tone = p => p.Muted;
        _status.Value = "Скачивание…";
        // Created on the UI thread, so its callback runs there. Done 5242880 of 10485760 shows
        // "50% (5.0 из 10.0 МБ)"; a Total of 0 or less shows only the megabytes done.
        var progress = new Progress<(long Done, long Total)>(x => _status.Value = x.Total > 0
            ? $"Скачивание… {x.Done * 100 / x.Total}% ({x.Done / 1048576.0:0.0} из {x.Total / 1048576.0:0.0} МБ)"
            : $"Скачивание… {x.Done / 1048576.0:0.0} МБ");
        try
        {
            // Task.Run keeps any synchronous start of DownloadAsync off the UI thread; the await
            // then resumes on the UI thread.
            InstallerPath = await Task.Run(() => _updates.DownloadAsync(_manifest, progress, _cts.Token));
            Choice = UpdateChoice.Install;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // A close during the download cancels it and disposes the form, so the resulting
            // exception must not touch the disposed controls.
            if (IsDisposed) return;
            _status.Tone = p => p.Red;
            _status.Value = "Не удалось обновиться: " + ex.GetBaseException().Message;
            _install.Enabled = _skip.Enabled = true;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The token source is disposed only here, after FormClosed has already cancelled it.
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
