/*
 * Gives each test its own temporary data folder. It points XDG_DATA_HOME at a new GUID-named temp
 * directory and fixes RAPTOR_APP_NAME, so Root is the app folder inside it. Dispose deletes the
 * folder but leaves both variables set.
 */
namespace RaptorLauncher.Tests;

/// <summary>
/// 每个测试一个独立的本地数据目录：XDG_DATA_HOME（Linux 上的 LocalApplicationData）指向临时目录。
/// 环境变量是进程级的，所以整个程序集串行执行。
/// </summary>
public sealed class TestHome : IDisposable
{
    public const string AppName = "Raptor-Default-Prod";

    public TestHome()
    {
        Dir = Path.Combine(Path.GetTempPath(), "raptor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        Environment.SetEnvironmentVariable("RAPTOR_APP_NAME", AppName);
    }

    public string Dir { get; }
    public string Root => Path.Combine(Dir, AppName);

    public void Dispose()
    {
        // Deletion failures are swallowed, so a leftover folder never fails a test.
        try { Directory.Delete(Dir, true); } catch { }
    }
}
