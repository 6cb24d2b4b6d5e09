/*
 * Runs the launcher as a single process. A second launch passes its command-line arguments to the
 * running instance and exits. The first launch builds the shared AppHost, starts legacy-install
 * migration in the background, and installs handlers for unhandled exceptions on the dispatcher,
 * the AppDomain and unobserved tasks. It then starts a server that activates the main window when
 * another launch signals it, and shows MainWindow. OnExit undoes this in reverse: it stops that
 * server, disposes the host, then releases the startup mutex.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RaptorLauncher.Services;

namespace RaptorLauncher;

public partial class App : Application
{
    /// <summary>
    /// Set only when TryAcquire succeeds, and kept until OnExit releases and disposes it.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    private CancellationTokenSource? _singleInstanceCts;

    /// <summary>
    /// Null until OnStartup assigns it, and still null if the AppHost constructor throws, which is
    /// why the catch block and handlers use null-conditional access.
    /// </summary>
    public static AppHost? Host { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 单实例保护：仅允许一个登录器进程
        var appName = "Default";
        if (!SingleInstance.TryAcquire(appName, out var acquiredMutex))
        {
            // Forwards this launch's arguments to the existing instance, then exits with code 0
            // before any host or window is created.
            SingleInstance.NotifyRunningInstance(appName, e.Args);
            Shutdown(0);
            return;
        }
        _singleInstanceMutex = acquiredMutex;

        try
        {
            Host = new AppHost();
            Host.EnsureStarted();
            // Fire-and-forget: the window opens without waiting for migration, and
            // RunMigrationAsync catches its own exceptions so the discarded task does not fault.
            _ = RunMigrationAsync();

            DispatcherUnhandledException += (_, args) =>
            {
                Host?.Logger.Error("DispatcherUnhandledException", args.Exception);
                // Telemetry runs on the thread pool so reporting does not block the UI thread;
                // setting Handled keeps the application running after the exception.
                _ = Task.Run(() => Host?.Telemetry?.ReportExceptionAsync(args.Exception?.Message ?? "DispatcherUnhandledException", args.Exception?.ToString()));
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                // When the thrown object is not an Exception, its text is wrapped in a new
                // Exception so the logger still receives one.
                if (Host != null)
                    Host.Logger.Error(ex != null ? "AppDomain.UnhandledException" : "AppDomain.UnhandledException(非异常对象)", ex ?? new Exception(args.ExceptionObject?.ToString()));
                _ = Task.Run(() => Host?.Telemetry?.ReportExceptionAsync(ex?.Message ?? "AppDomain.UnhandledException(非异常对象)", ex?.ToString()));
            };
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Host?.Logger.Error("UnobservedTaskException", args.Exception);
                _ = Task.Run(() => Host?.Telemetry?.ReportExceptionAsync(args.Exception?.Message ?? "UnobservedTaskException", args.Exception?.ToString()));
                // SetObserved stops the runtime from treating this task exception as unobserved.
                args.SetObserved();
            };

            _singleInstanceCts = new CancellationTokenSource();
            // Started only after the host and handlers exist; its token is cancelled in OnExit.
            SingleInstance.StartServer(appName, _ => SingleInstance.ActivateMainWindow(), _singleInstanceCts.Token);

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            Host?.Logger.Error("启动失败", ex);
            _ = Task.Run(() => Host?.Telemetry?.ReportExceptionAsync("启动失败", ex.ToString()));
            // Any startup failure, including one inside the AppHost constructor, is shown in full
            // before shutdown.
            MessageBox.Show("初始化失败：\n" + ex.ToString(), "龙岛异兽：起源 登录器", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    private async Task RunMigrationAsync()
    {
        try
        {
            // Host is non-null here because this method is only started after Host is assigned.
            var result = await Host!.Migrator.MigrateAsync();
            Host.Logger.Info($"[Migration] attempted={result.Attempted} skipped={result.Skipped} " +
                             $"migrated={result.Migrated} bytes={result.MigratedBytes} source={(result.SourceRoot ?? "-")} msg={result.Message}");
        }
        catch (Exception ex)
        {
            Host!.Logger.Error("[Migration] 迁移异常", ex);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Cancel can throw if a registered callback throws; the error is ignored so the rest
            // of cleanup still runs.
            _singleInstanceCts?.Cancel();
        }
        catch { /* ignore */ }
        _singleInstanceCts?.Dispose();
        _singleInstanceCts = null;
        Host?.Logger.Info("退出");
        Host?.Dispose();
        if (_singleInstanceMutex != null)
        {
            // ReleaseMutex throws if the calling thread does not own the mutex; that is ignored so
            // Dispose still runs.
            try { _singleInstanceMutex.ReleaseMutex(); } catch { /* ignore */ }
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }
        base.OnExit(e);
    }
}
