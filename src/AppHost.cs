/*
 * Builds the launcher's service graph in one constructor. The app name read from the environment
 * selects the data paths, and settings hold fixed channel, mode and version values. One HttpClient
 * wrapped in a logging handler is shared by the CGI client, config and sync services. News,
 * telemetry and the server list share one CgiClient, whose token is read from the session store.
 * The constructor does no disk setup, so EnsureStarted must be called to create directories and
 * log startup. Dispose releases only the HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using RaptorLauncher.Models;
using RaptorLauncher.Services;

namespace RaptorLauncher;

/// <summary>
/// 全局单例：组合 HttpClient、路径、配置、同步、游戏、登录 服务。
/// </summary>
public sealed class AppHost : IDisposable
{
    public PathLayout Paths { get; }
    public LocalSettings Settings { get; }
    public FileLogger Logger { get; }
    public HttpClient Http { get; }
    public CgiClient Cgi { get; }
    public AuthSessionStore Store { get; }
    public ConfigService Config { get; }
    public ManifestSyncService Sync { get; }
    public GameProcessService Game { get; }
    public AuthService Auth { get; }
    public UpdateOrchestrator Update { get; }
    public AnnunciateNewsService News { get; }
    public LegacyInstallMigrator Migrator { get; }
    public TelemetryService Telemetry { get; }
    public GameServerListService ServerList { get; }
    public CgiUrlResolver CgiUrls { get; }

    /// <summary>上一次拉取的登录器配置；为空表示尚未拉取成功。</summary>
    public RemoteLauncherConfig? LastRemoteConfig { get; set; }

    /// <summary>
    /// The app name comes from RAPTOR_APP_NAME when set, and it decides both the data root and the
    /// game executable name. RAPTOR_CGI_URL and RAPTOR_STORAGE_PUBLIC replace the production gateway
    /// and storage in the same way.
    /// </summary>
    public AppHost()
    {
        // Only a missing variable falls back to the default; an empty value is used as it stands.
        var appName = Environment.GetEnvironmentVariable("RAPTOR_APP_NAME") ?? "Raptor-Default-Prod";
        Paths = new PathLayout(appName);

        // 生产版网关与公共存储地址（可由环境变量覆盖）
        const string ProdCgiGateway = "https://cgi.launcher.example";
        const string ProdStoragePublic = "http://storage.launcher.example";
        Settings = new LocalSettings
        {
            AppName = appName,
            Author = "Bot",
            Channel = "Default",
            AppMode = "Prod",
            LauncherVersion = "1.0",
            StoragePublic = Environment.GetEnvironmentVariable("RAPTOR_STORAGE_PUBLIC") ?? ProdStoragePublic
        };

        // The logger is given the data root, but the class-wide static flag set next turns file
        // output off.
        Logger = new FileLogger(Paths.Root);
        // 关闭日志落盘
        FileLogger.Enabled = false;
        Http = new HttpClient(new LoggingHttpHandler(new HttpClientHandler(), Logger))
        {
            // The 30-minute timeout applies to every request on this shared client, including
            // those made by Config and Sync.
            Timeout = TimeSpan.FromMinutes(30)
        };

        // Store is created before Cgi because the token delegate reads Store.Current at each call,
        // so a later login is picked up without rebuilding the client.
        Store = new AuthSessionStore(Paths);
        Cgi = new CgiClient(Http, new[] { Environment.GetEnvironmentVariable("RAPTOR_CGI_URL") ?? ProdCgiGateway }, () => Store.Current?.Token, () => Logger.Warn("CGI 上报会话失效"));
        Config = new ConfigService(Http, Paths, Settings, Logger);
        Sync = new ManifestSyncService(Http, 8, 3, 1000, Logger);
        Game = new GameProcessService();
        // Device identifiers, version and signature are passed as delegates and evaluated when
        // Auth calls them. The signature delegate prefers the locally read game signature, then
        // Settings.Secret, then an empty string.
        Auth = new AuthService(
            Cgi,
            Settings,
            Paths,
            Store,
            DeviceInfoService.GetDeviceId,
            DeviceInfoService.GetPrimaryMac,
            () => Settings.LauncherVersion,
            () => Config.TryReadLocalGameSignature() ?? Settings.Secret ?? "");
        // Built after Config, Sync, Game and Store because it receives those instances.
        Update = new UpdateOrchestrator(Config, Sync, Game, Paths, Settings, Store);
        CgiUrls = new CgiUrlResolver(Logger);
        News = new AnnunciateNewsService(Cgi, Logger);
        Telemetry = new TelemetryService(Cgi, Logger);
        ServerList = new GameServerListService(Cgi, Logger);
        Migrator = new LegacyInstallMigrator(Paths, Settings, Logger);

        // Invalidation is only logged here; the CgiClient's own callback logs a separate warning.
        Auth.SessionInvalidated += () => Logger.Warn("会话已失效");
    }

    public void EnsureStarted()
    {
        // Must run before anything writes under Paths; App calls it right after construction.
        Paths.EnsureDirectories();
        Logger.Info($"登录器启动 版本={Settings.LauncherVersion} PID={Environment.ProcessId} 路径={Paths.Root}");
    }

    /// <summary>目标游戏可执行文件路径（供首屏检测）。</summary>
    public string GameExePath => Path.Combine(Paths.GameDir, Settings.AppName + ".exe");

    /// <summary>是否检测到运行中的游戏进程。</summary>
    public bool IsGameRunning()
    {
        try
        {
            // Any exception during detection is reported as not running, so callers never see it.
            return Game.IsGameRunning(GameExePath);
        }
        catch { return false; }
    }

    public void Dispose()
    {
        // Only Http is disposed here, and a disposal error is ignored.
        try { Http.Dispose(); }
        catch { /* ignore */ }
    }
}
