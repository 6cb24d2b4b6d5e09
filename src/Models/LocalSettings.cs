/*
 * Launcher settings read locally: app identity, channel, storage base URL, platform, game version
 * and an optional secret. IsStagingOrProd compares the mode with Staging or Prod ignoring case, so
 * an empty or any other mode counts as neither.
 */
namespace RaptorLauncher.Models;

public sealed class LocalSettings
{
    public string AppName { get; set; } = "";
    public string Author { get; set; } = "";
    public string Channel { get; set; } = "";
    public string AppMode { get; set; } = "";
    public string LauncherVersion { get; set; } = "";
    public string StoragePublic { get; set; } = "";
    public string Platform { get; set; } = "Windows";
    public string LocalGameVersion { get; set; } = "";
    public string? Secret { get; set; }

    public bool IsStagingOrProd =>
        AppMode.Equals("Staging", StringComparison.OrdinalIgnoreCase) || AppMode.Equals("Prod", StringComparison.OrdinalIgnoreCase);
}
