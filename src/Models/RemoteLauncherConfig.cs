/*
 * Wraps a parsed config JSON object and offers typed lookups by slash path. Find walks nested
 * objects one segment at a time and gives null as soon as a segment is missing or is not an
 * object. Read then accepts only JSON string values, so a number stored at a path reads as null.
 */
using System.Text.Json.Nodes;

namespace RaptorLauncher.Models;

/// <summary>远程 config.json：按 "Game/Url" 这样的斜杠路径读取各段的值，缺省为 null / false。</summary>
public sealed class RemoteLauncherConfig
{
    private readonly JsonObject _root;

    public RemoteLauncherConfig(JsonObject root)
    {
        _root = root;
    }

    public string? GameUrl => Read("Game/Url");
    public string? GameHost => Read("Game/Host");
    public string? GameRemoteUri => Read("Game/RemoteUri");
    /// <summary>
    /// Accepts a JSON true or the string "true" in any case; anything else, including 1, is false.
    /// </summary>
    public bool GameForce => Find("Game/Force") is JsonValue v
        && ((v.TryGetValue<bool>(out var b) && b)
            || (v.TryGetValue<string>(out var s) && s.Equals("true", StringComparison.OrdinalIgnoreCase)));
    public string? PatchHost => Read("Patch/Host");
    public string? PatchRemoteUri => Read("Patch/RemoteUri");
    public string? UpdaterPatcherHost => Read("Updater/Patcher/Host");
    public string? LauncherLatestVersion => Read("Launcher/Version");
    public string? LauncherUrl => Read("Launcher/Url");

    public string ResolveGameVersion() => Read("Game/Version")?.Trim() ?? "";

    /// <summary>
    /// An empty or whitespace-only host falls back; a real host is returned trimmed.
    /// </summary>
    public string ResolveHost(string? host, string fallback) => string.IsNullOrWhiteSpace(host) ? fallback : host.Trim();

    /// <summary>
    /// Several CGI endpoints can share one string, separated by commas or semicolons. Entries are
    /// trimmed and empty ones dropped, so "a, b;;" gives two URLs.
    /// </summary>
    public IReadOnlyList<string> ResolveCgiUrls() =>
        (Read("Game/Cgi/Url") ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private JsonNode? Find(string path)
    {
        JsonNode? node = _root;
        foreach (var part in path.Split('/'))
            node = (node as JsonObject)?[part];
        return node;
    }

    private string? Read(string path) => Find(path) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
