/*
 * Appends timestamped lines to Logs/launcher.log under the given root. All instances share one
 * static lock, so writes from different loggers never interleave within a line.
 */
namespace RaptorLauncher.Services;

/// <summary>线程安全的文本日志：追加写入 Root/Logs/launcher.log，写失败时静默忽略。</summary>
public sealed class FileLogger
{
    private static readonly object Gate = new();
    private readonly string _path;

    /// <summary>false 时不写任何日志。</summary>
    public static bool Enabled { get; set; } = true;

    public FileLogger(string root)
    {
        _path = Path.Combine(root, "Logs", "launcher.log");
    }

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message) => Write("WARN", message, null);

    public void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private void Write(string level, string message, Exception? ex)
    {
        // Enabled is static, so switching it off silences every logger instance at once.
        if (!Enabled) return;
        try
        {
            // An exception is added with its full ToString, stack trace included, after a " | "
            // separator in the same entry.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{(ex is null ? "" : " | " + ex)}{Environment.NewLine}";
            lock (Gate)
            {
                // The Logs folder is re-created on every write, so logging continues if the folder
                // is deleted while running.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line);
            }
        }
        catch
        {
            // 日志失败不影响主流程
        }
    }
}
