/*
 * Data carriers for the update flow: progress reports for the UI, the result of comparing local
 * and remote versions, file manifests and news entries.
 */
namespace RaptorLauncher.Models;

public sealed class UpdateProgress
{
    public string Stage { get; set; } = "";
    public double Percent { get; set; }
    public long BytesCompleted { get; set; }
    public long BytesTotal { get; set; }
    public double SpeedBytesPerSecond { get; set; }
    public string Text { get; set; } = "";
    public bool NeedsLauncherUpdate { get; set; }
    public string? LauncherLatestVersion { get; set; }
    public string? LauncherUrl { get; set; }
}

public sealed class UpdateCheckResult
{
    /// <summary>
    /// required makes every initializer supply the remote config, so a check result always carries
    /// the configuration it came from.
    /// </summary>
    public required RemoteLauncherConfig Remote { get; set; }
    public string GameVersion { get; set; } = "";
    public string PatchVersion { get; set; } = "";
    public string LocalGameVersion { get; set; } = "";
    public string LocalPatchVersion { get; set; } = "";
    public bool NeedsGameUpdate { get; set; }
    public bool NeedsPatchUpdate { get; set; }
    public bool NeedsLauncherUpdate { get; set; }
    public string LauncherLatestVersion { get; set; } = "";
    public string? LauncherUrl { get; set; }
}

public sealed class FileManifest
{
    public List<ManifestEntry> Files { get; set; } = new();
    public string Version { get; set; } = "";
}

public sealed class ManifestEntry
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Comparing with a computed hash depends on letter case: ConfigService.ComputeMd5 gives
    /// uppercase hex and ComputeXAssetFileMd5 gives lowercase.
    /// </summary>
    public string Md5 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class NewsItem
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Date { get; set; } = "";
}
