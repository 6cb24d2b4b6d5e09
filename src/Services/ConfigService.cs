/*
 * Fetches launcher config and file manifests over HTTP, and provides the file helpers used by the
 * update and login code. The config URL is built from the storage base, author and channel, with
 * device values added as query parameters. Any failure there returns null, while a manifest
 * failure throws so the caller can stop. Manifest.db text is parsed line by line, and the text
 * reader never throws.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

/// <summary>远程登录器配置、游戏/补丁清单的拉取与解析，以及本地文本与 MD5 工具。</summary>
public sealed class ConfigService
{
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly PathLayout _paths;
    private readonly LocalSettings _settings;
    private readonly FileLogger? _log;

    public ConfigService(HttpClient http, PathLayout paths, LocalSettings settings, FileLogger? log = null)
    {
        _http = http;
        _paths = paths;
        _settings = settings;
        _log = log;
    }

    /// <summary>拉取 Builds/Launcher/&lt;Author&gt;/&lt;Channel&gt;/config.json；失败或不是 JSON 对象时返回 null。</summary>
    public async Task<RemoteLauncherConfig?> FetchRemoteAsync(
        string storagePublic,
        string gameVersion,
        string deviceId,
        string mac,
        string? accessToken,
        CancellationToken ct = default)
    {
        // TrimEnd avoids a double slash when storagePublic ends with '/'. Query values are
        // escaped, but Author and Channel are inserted as they are.
        var url = $"{storagePublic.TrimEnd('/')}/Builds/Launcher/{_settings.Author}/{_settings.Channel}/config.json" +
                  $"?gameVersion={Uri.EscapeDataString(gameVersion)}&deviceId={Uri.EscapeDataString(deviceId)}&mac={Uri.EscapeDataString(mac)}";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The token header is added only when a token is present, and TryAddWithoutValidation
            // skips format checks on it.
            if (!string.IsNullOrWhiteSpace(accessToken))
                req.Headers.TryAddWithoutValidation("AccessToken", accessToken);
            using var resp = await _http.SendAsync(req, ct);
            // A non-success status throws into the catch below and ends as a logged null, the same
            // as a network error.
            resp.EnsureSuccessStatusCode();
            // JSON that parses to an array, a plain value or null is rejected with a warning
            // instead of being wrapped.
            if (JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct)) is JsonObject root)
                return new RemoteLauncherConfig(root);
            _log?.Warn("远程配置不是 JSON 对象: " + url);
        }
        catch (Exception ex)
        {
            _log?.Error("获取远程配置失败: " + url, ex);
        }
        return null;
    }

    /// <summary>游戏清单 Manifest.json；失败时抛出以 label 开头的 InvalidOperationException。</summary>
    public async Task<FileManifest> FetchManifestAsync(string url, CancellationToken ct, string label)
    {
        // Cancellation requested through ct passes through unchanged. Timeouts and other
        // cancellations, parse errors and an empty manifest are all rewrapped with the label.
        try
        {
            var bytes = await _http.GetByteArrayAsync(url, ct);
            return JsonSerializer.Deserialize<FileManifest>(bytes, ManifestJsonOptions)
                   ?? throw new InvalidDataException("清单为空");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new InvalidOperationException($"{label}获取失败: {ex.Message}", ex);
        }
    }

    public async Task<FileManifest> FetchXAssetManifestDbAsync(string url, string marker, CancellationToken ct)
    {
        // Unlike FetchManifestAsync, HTTP and cancellation errors from here propagate without
        // wrapping.
        var text = await _http.GetStringAsync(url, ct);
        return ParseXAssetManifestDb(text, marker);
    }

    /// <summary>补丁清单 Manifest.db：每行 path|md5|size，空行与格式不对的行跳过。</summary>
    public static FileManifest ParseXAssetManifestDb(string text, string marker)
    {
        var manifest = new FileManifest { Version = marker };
        foreach (var line in text.Split('\n'))
        {
            // Trimming first removes the carriage return of CRLF text. "a/b.bin|abc|12" gives path
            // a/b.bin, md5 abc and size 12, while a line with four fields or a non-numeric size is
            // skipped.
            var parts = line.Trim().Split('|');
            if (parts.Length != 3 || parts[0].Trim().Length == 0 || !long.TryParse(parts[2].Trim(), out var size))
                continue;
            manifest.Files.Add(new ManifestEntry { Path = parts[0].Trim(), Md5 = parts[1].Trim(), Size = size });
        }
        return manifest;
    }

    public static string ComputeMd5(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString returns uppercase hex, 32 characters for MD5.
        return Convert.ToHexString(MD5.HashData(stream));
    }

    /// <summary>与 Manifest.db 中存放的格式一致：小写十六进制。</summary>
    public static string ComputeXAssetFileMd5(string path) => ComputeMd5(path).ToLowerInvariant();

    public static string ReadTextFileOrDefault(string path, string fallback)
    {
        try
        {
            // A missing file, an empty or whitespace-only file and any read error all return the
            // fallback.
            var text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            return text.Length > 0 ? text : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    public static void WriteTextFile(string path, string text)
    {
        // The parent folder is created first, and UTF8Encoding(false) writes no byte-order mark.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>本地游戏主程序的 MD5（登录字段 19）；文件缺失或不可读时为 null。</summary>
    public string? TryReadLocalGameSignature()
    {
        try
        {
            // The executable is looked for as Game/<AppName>.exe.
            var exe = Path.Combine(_paths.GameDir, _settings.AppName + ".exe");
            return File.Exists(exe) ? ComputeMd5(exe) : null;
        }
        catch
        {
            return null;
        }
    }
}
