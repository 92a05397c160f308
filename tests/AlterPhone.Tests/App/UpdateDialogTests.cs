using System.Net;
using System.Security.Cryptography;
using AlterPhone.Core.Updates;
using AlterPhone.UI;

namespace AlterPhone.Tests.App;

public class UpdateDialogTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InstallKeepsOnlyAnInstallerWithTheManifestHash(bool rightHash)
    {
        var body = new byte[100_000];
        new Random(5).NextBytes(body);
        var name = $"setup-{Guid.NewGuid():N}.exe";
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
            ctx.Response.Close();
        });
        using var sha = SHA256.Create();
        var hash = BitConverter.ToString(sha.ComputeHash(rightHash ? body : new byte[1])).Replace("-", "");
        var manifest = UpdateService.ParseManifest(
            $"{{\"version\":\"9.0.0\",\"url\":\"{name}\",\"sha256\":\"{hash}\"}}",
            new Uri($"http://127.0.0.1:{port}/latest.json"));

        // As in the app, Install runs on a UI thread with its message loop.
        using var dialog = new UpdateDialog(new UpdateService(), manifest, new Version(1, 0, 0));
        dialog.Shown += async (_, _) => { await dialog.InstallAsync(); if (dialog.Visible) dialog.Close(); };
        dialog.ShowDialog();
        var path = dialog.InstallerPath;

        var target = Path.Combine(UpdateService.DownloadDir, name);
        try
        {
            Assert.Equal(rightHash ? UpdateChoice.Install : UpdateChoice.Later, dialog.Choice);
            Assert.Equal(rightHash ? target : null, path);
            Assert.Equal(rightHash, File.Exists(target));
            if (rightHash) Assert.Equal(body, File.ReadAllBytes(target));
        }
        finally { File.Delete(target); }
    }

    private static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
