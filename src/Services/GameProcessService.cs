/*
 * Finds, starts, focuses and stops the game by comparing each running process's main module path
 * with the given executable. FindGameProcesses returns Process objects that the caller owns, and
 * every public method disposes them when done. Processes whose modules cannot be read are skipped,
 * so a game running under another account may not be found.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RaptorLauncher.Services;

/// <summary>游戏进程：按主模块完整路径（忽略大小写）识别，负责启动、激活与关闭。</summary>
public sealed class GameProcessService
{
    /// <summary>
    /// ShowWindow command that restores a minimized window.
    /// </summary>
    private const int SwRestore = 9;

    public bool IsGameRunning(string exe)
    {
        var running = FindGameProcesses(exe);
        // Only the count is needed, so every handle is released before returning.
        foreach (var p in running) p.Dispose();
        return running.Count > 0;
    }

    public bool TryActivateRunningGame(string exe)
    {
        var activated = false;
        foreach (var p in FindGameProcesses(exe))
        {
            using (p)
            {
                try
                {
                    var hwnd = p.MainWindowHandle;
                    // Only the first match with a main window is brought forward; later matches
                    // are still disposed.
                    if (!activated && hwnd != IntPtr.Zero)
                    {
                        ShowWindow(hwnd, SwRestore);
                        activated = SetForegroundWindow(hwnd);
                    }
                }
                catch
                {
                    // user32 不可用或窗口已关闭
                }
            }
        }
        return activated;
    }

    public Process? StartGame(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            UseShellExecute = false
        };
        // ArgumentList quotes each argument separately, and the game runs with its own folder as
        // the working directory.
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi);
    }

    /// <summary>先请求主窗口关闭，等待数秒后仍未退出则强制结束。</summary>
    public async Task CloseOrKillGameAsync(string exe)
    {
        foreach (var p in FindGameProcesses(exe))
        {
            using (p)
            {
                try
                {
                    // CloseMainWindow returns false when there is no main window; the grace period
                    // is then skipped and the process is killed right away.
                    if (p.CloseMainWindow())
                    {
                        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        try { await p.WaitForExitAsync(wait.Token); }
                        catch (OperationCanceledException) { }
                    }
                    // Reached after the process exits or the five-second wait ends. The kill
                    // includes child processes and is awaited with no timeout.
                    if (!p.HasExited)
                    {
                        p.Kill(entireProcessTree: true);
                        await p.WaitForExitAsync();
                    }
                }
                catch (InvalidOperationException)
                {
                    // 进程已退出
                }
            }
        }
    }

    private static List<Process> FindGameProcesses(string exe)
    {
        // The target is turned into a full path so that relative inputs still match
        // MainModule.FileName.
        var target = Path.GetFullPath(exe);
        var found = new List<Process>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Reading MainModule can throw for protected or inaccessible processes; those are
                // skipped and disposed below.
                if (string.Equals(p.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(p);
                    continue;
                }
            }
            catch
            {
                // 无权读取的进程跳过
            }
            p.Dispose();
        }
        return found;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
