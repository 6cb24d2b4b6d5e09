/*
 * Derives every launcher and game path from the app name once, in the constructor, so the paths
 * stay fixed for the object's lifetime.
 */
namespace RaptorLauncher.Models;

/// <summary>登录器与游戏的本地目录布局，全部位于 LocalAppData/&lt;appName&gt; 之下。</summary>
public sealed class PathLayout
{
    public PathLayout(string appName)
    {
        Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
        LauncherDir = Path.Combine(Root, "Launcher");
        LauncherLocalDir = Path.Combine(Root, "Local");
        GameDir = Path.Combine(Root, "Game");
        GameDataDir = Path.Combine(GameDir, appName + "_Data");
        GameLocalDir = Path.Combine(GameDataDir, "Local");
        GameAssetsDir = Path.Combine(GameLocalDir, "Assets");
        // The game data folder is named after the app, Game/X_Data for an app named X, while the
        // version file sits directly in Game.
        GameVersionFile = Path.Combine(GameDir, "version");
    }

    public string Root { get; }
    public string LauncherDir { get; }
    public string LauncherLocalDir { get; }
    public string GameDir { get; }
    public string GameDataDir { get; }
    public string GameLocalDir { get; }
    public string GameAssetsDir { get; }
    public string GameVersionFile { get; }

    /// <summary>
    /// Each game version has its own marker file under the launcher's Local folder, so version 1.2
    /// uses patch-1.2.version.
    /// </summary>
    public string PatchVersionFile(string gameVersion) => Path.Combine(LauncherLocalDir, $"patch-{gameVersion}.version");

    /// <summary>
    /// Only Root, the launcher folders and Game are created here; the game data, Local and Assets
    /// folders are not.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LauncherDir);
        Directory.CreateDirectory(LauncherLocalDir);
        Directory.CreateDirectory(GameDir);
    }
}
