/*
 * Keeps one running copy of the launcher per app name. The process that creates the named mutex is
 * the first instance and runs a pipe server under the same name. A later process instead sends its
 * command-line arguments down that pipe and gives up. TryAcquire has to run first, because its
 * result decides whether StartServer or NotifyRunningInstance is called. The mutex it returns must
 * be held for the first instance's whole lifetime. Arguments travel one per line and reach onArgs
 * as a single array per client.
 */
using System.IO.Pipes;
using System.Windows;

namespace RaptorLauncher;

/// <summary>
/// 单实例：命名互斥体判定首个进程，命名管道把后启动进程的参数转交给它。
/// 两者的名字都是 "RaptorLauncher." + appName。
/// </summary>
public static class SingleInstance
{
    private static string NameFor(string appName) => "RaptorLauncher." + appName;

    public static bool TryAcquire(string appName, out Mutex mutex)
    {
        // With initiallyOwned true, only the process that creates the name gets ownership. If the
        // mutex already exists it is opened but not acquired, createdNew is false, and the caller
        // is a second instance.
        mutex = new Mutex(true, NameFor(appName), out var createdNew);
        if (createdNew) return true;
        // The second instance releases its handle at once, so the mutex passed out through out is
        // already disposed when false is returned.
        mutex.Dispose();
        return false;
    }

    /// <summary>把参数逐行发给已运行的实例；两秒内连不上就放弃。</summary>
    public static void NotifyRunningInstance(string appName, string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", NameFor(appName), PipeDirection.Out);
            // Connect throws TimeoutException after 2000 ms. The catch below swallows it, so a
            // hung first instance just means the arguments are lost.
            client.Connect(2000);
            // The writer is disposed before the client, so leaving the scope flushes the lines and
            // then closes the pipe. The close is what lets the server's ReadLineAsync loop reach
            // its end.
            using var writer = new StreamWriter(client);
            foreach (var a in args) writer.WriteLine(a);
        }
        catch
        {
            // 已运行实例未响应，直接退出
        }
    }

    /// <summary>逐个服务客户端，直到 ct 取消；每个客户端发来的行交给 onArgs。</summary>
    public static void StartServer(string appName, Action<string[]> onArgs, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance is allowed at a time, and a new one is created on
                    // each loop pass. Clients are therefore served strictly one after another.
                    await using var server = new NamedPipeServerStream(NameFor(appName), PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(ct);
                    using var reader = new StreamReader(server);
                    var lines = new List<string>();
                    while (await reader.ReadLineAsync(ct) is { } line) lines.Add(line);
                    // onArgs runs on a thread-pool thread, so any UI work it does must be
                    // marshalled, as ActivateMainWindow does through the dispatcher.
                    onArgs(lines.ToArray());
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The loop ends only when the cancellation came from ct. An IOException from a
                    // client that drops halfway goes to the next branch and the loop waits for
                    // another client.
                    break;
                }
                catch (IOException)
                {
                    // 客户端中途断开，继续等待下一个
                }
            }
        }, ct);
    }

    public static void ActivateMainWindow()
    {
        // If there is no WPF Application this does nothing. Invoke blocks the calling thread until
        // the window work has run on the UI thread.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var window = Application.Current.MainWindow;
            if (window is null) return;
            // The window is restored before Show and Activate, because activating a minimized
            // window does not bring it back on screen.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();
        });
    }
}
