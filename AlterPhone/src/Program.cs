/*
 * Starts the phone app as a single instance per session. It takes the first sip:, sips:, tel: or
 * callto: argument, and if another instance already holds the named mutex it forwards that
 * argument over a per-user named pipe and exits. Otherwise it installs the DPAPI secret protector,
 * sets up DPI and visual styles, and sends unhandled exceptions to an error log. It then runs the
 * main form while a background thread passes each pipe message to that form on the UI thread.
 */
using AlterPhone.Core;
using AlterPhone.Platform;
using AlterPhone.UI;
using AlterPhone.Core.Models;
using System.IO.Pipes;

namespace AlterPhone;

static class Program
{
    const string MutexName = "Local\\AlterPhone.SingleInstance.v1";
    /// <summary>
    /// The user name in the pipe name gives each user account its own pipe, so a second instance
    /// only reaches a server started by the same user.
    /// </summary>
    static string PipeName => "AlterPhone.Pipe." + Environment.UserName;


    [STAThread]
    static void Main(string[] args)
    {
        var cmd = args.FirstOrDefault(a =>
            a.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("sips:", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("callto:", StringComparison.OrdinalIgnoreCase));
        var minimized = args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        // Creating the mutex with initial ownership sets first to false when it already exists;
        // the using keeps it held until Application.Run returns, so the instance check lasts for
        // the whole session.
        using var mutex = new Mutex(true, MutexName, out var first);
        if (!first)
        {
            // With no URI argument an empty line is still sent, so the running instance gets a
            // message even for a plain relaunch.
            ForwardToRunningInstance(cmd ?? "");
            return;
        }

        Secrets.Protector = new DpapiProtector();

        NativeMethods.SetHighDpiMode();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Не даём UI-ошибкам молча убивать процесс — пишем их в лог.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => LogCrash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash(e.ExceptionObject as Exception);
        // SetObserved marks the task exception as handled after logging, so it is not raised again
        // when the task is finalized.
        TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash(e.Exception); e.SetObserved(); };

        // The minimized flag only applies when no URI was passed.
        var form = new MainForm(cmd, minimized && cmd == null);
        StartPipeServer(form);
        Application.Run(form);
    }

    static void LogCrash(Exception? ex)
    {
        if (ex == null) return;
        try
        {
            var path = Path.Combine(AppPaths.LogsDir, "errors.log");
            // Every crash is appended to the same file with a local timestamp, and a blank line
            // separates entries.
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
        }
        catch { }
    }

    static void ForwardToRunningInstance(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.Out);
            // Waits at most 2000 ms for the server; on timeout or any other error the catch
            // swallows it and the message is lost.
            client.Connect(2000);
            using var w = new StreamWriter(client);
            w.WriteLine(message);
        }
        catch { }
    }

    static void StartPipeServer(MainForm form)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // A new single-instance server is created for each message and disposed after
                    // one line is read, so only one connection is handled at a time.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, maxNumberOfServerInstances: 1);
                    server.WaitForConnection();
                    using var r = new StreamReader(server);
                    var message = r.ReadLine() ?? "";
                    // Once the form is disposed the loop ends, and the pending message is dropped
                    // instead of being invoked on a dead control.
                    if (form.IsDisposed) break;
                    // BeginInvoke queues the call on the UI thread without waiting, so the pipe
                    // thread can go straight back to listening.
                    form.BeginInvoke(() => form.HandleExternalDial(message));
                }
                catch
                {
                    // The half-second pause stops a failing pipe from spinning the loop at full
                    // speed.
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "AlterPhone pipe" }.Start();
    }
}
