/*
 * Deletes the pending_logout marker in the given folder and ignores every error, including a
 * missing folder.
 */
namespace RaptorLauncher.Services;

/// <summary>游戏侧登出标记：游戏登出时留下 pending_logout，登录器重新登录后清除。</summary>
public static class GameAuthLogoutBridge
{
    public static void ClearPendingLogout(string dir)
    {
        try
        {
            File.Delete(Path.Combine(dir, "pending_logout"));
        }
        catch
        {
            // ignore
        }
    }
}
