using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace AlterPhone.Tests.Core;

/// <summary>
/// Points the data folder (ApplicationData = $XDG_CONFIG_HOME on Mono) at a temp dir before any
/// test runs, so no test touches the real profile; the dir is removed at exit.
/// </summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "alterphone-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        // Mono's pool starts with one thread a core; the SIP, window and upload tests run side by
        // side and block some of them while they wait.
        ThreadPool.SetMinThreads(32, 32);
        // xunit may run the tests in their own AppDomain, which is unloaded before the process exits.
        EventHandler cleanup = (_, _) => { try { Directory.Delete(Root, true); } catch { } };
        AppDomain.CurrentDomain.DomainUnload += cleanup;
        AppDomain.CurrentDomain.ProcessExit += cleanup;
    }

    public static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>An HttpListener on a free 127.0.0.1 port that answers every request with the handler.</summary>
internal sealed class LocalHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public LocalHttp(Func<HttpListenerContext, Task> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { await handler(ctx); } catch { ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); } catch { }
            }
        });
    }

    public static async Task Reply(HttpListenerContext ctx, int status, string body)
    {
        ctx.Response.StatusCode = status;
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    public void Dispose() => _listener.Close();
}
