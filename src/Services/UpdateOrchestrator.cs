/*
 * Decides what must be downloaded and carries it out. CheckAsync compares the local version files
 * with the remote config and, when the versions match, checks each file against the remote game
 * and patch manifests to build an UpdateCheckResult. UpdateAsync takes that result, syncs game
 * files and then patch assets through ManifestSyncService, and writes each version marker only
 * after its sync finishes. A pending launcher update instead goes through
 * DownloadLauncherSetupAsync, which streams the installer to a temp file and renames it. Launch
 * builds the game's command line from settings, the auth session and files the game saved locally.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

/// <summary>
/// Carries no message or data; only its type distinguishes it.
/// </summary>
internal sealed class Md5MismatchException : Exception
{
    public Md5MismatchException() { }
}

/// <summary>更新检测、同步、启动（无 UI 的核心逻辑）。</summary>
public sealed class UpdateOrchestrator
{
    /// <summary>
    /// A single client is shared by every instance and is used only for the installer download. Its
    /// 30-minute Timeout replaces HttpClient's 100-second default.
    /// </summary>
    private static readonly HttpClient _downloadHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    private readonly ConfigService _config;
    private readonly ManifestSyncService _sync;
    private readonly GameProcessService _game;
    private readonly PathLayout _paths;
    private readonly LocalSettings _settings;
    private readonly AuthSessionStore _store;

    public UpdateOrchestrator(
        ConfigService config,
        ManifestSyncService sync,
        GameProcessService game,
        PathLayout paths,
        LocalSettings settings,
        AuthSessionStore store)
    {
        _config = config;
        _sync = sync;
        _game = game;
        _paths = paths;
        _settings = settings;
        _store = store;
    }

    /// <summary>
    /// Returns an empty string when the version file is missing, which CheckAsync treats as "no
    /// game installed" and which never equals a remote version.
    /// </summary>
    public string LocalGameVersion => ConfigService.ReadTextFileOrDefault(_paths.GameVersionFile, "");
    /// <summary>
    /// The patch marker is kept per game version and reads as "0" when that version has no marker
    /// file yet.
    /// </summary>
    public string LocalPatchVersion(string gameVersion) =>
        ConfigService.ReadTextFileOrDefault(_paths.PatchVersionFile(gameVersion), "0");

    /// <summary>
    /// staging/prod 必须配置 <c>Game/Url</c>；其余环境优先 <c>Game/Url</c>，缺省时按存储主机与路径模板拼接。
    /// </summary>
    public string BuildGameBaseUrl(RemoteLauncherConfig remote, string gameVersion)
    {
        // In staging or prod, a missing Game/Url throws instead of falling back to a built
        // address. That exception is caught inside CheckAsync but not inside UpdateAsync.
        if (_settings.IsStagingOrProd)
        {
            if (string.IsNullOrWhiteSpace(remote.GameUrl))
                throw new InvalidOperationException("远程配置缺少游戏 URL (Game/Url)");
            return remote.GameUrl.Trim().TrimEnd('/');
        }

        if (!string.IsNullOrWhiteSpace(remote.GameUrl))
            return remote.GameUrl.Trim().TrimEnd('/');

        // Example with no RemoteUri and the resolved host "h/", Author "A", version "1.2" and
        // AppName "G": the result is "h/Builds/Game/A/1.2/Default/G".
        var storageHost = remote.ResolveHost(remote.GameHost, _settings.StoragePublic).TrimEnd('/');
        var uri = remote.GameRemoteUri;
        var path = string.IsNullOrWhiteSpace(uri)
            ? $"Builds/Game/{_settings.Author}/{gameVersion}/Default/{_settings.AppName}"
            : ExpandTemplate(uri, gameVersion);
        return storageHost + "/" + path.Trim('/');
    }

    /// <summary>
    /// 按存储主机与 <c>Patch</c> 段 <c>RemoteUri</c> 模板拼接补丁根地址。
    /// </summary>
    public string BuildPatchBaseUrl(RemoteLauncherConfig remote, string gameVersion)
    {
        // PatchHost wins and UpdaterPatcherHost is used only when it is null. There is no
        // direct-URL override as there is for the game.
        var storageHost = remote.ResolveHost(remote.PatchHost ?? remote.UpdaterPatcherHost, _settings.StoragePublic).TrimEnd('/');
        var uri = remote.PatchRemoteUri;
        var path = string.IsNullOrWhiteSpace(uri)
            ? $"Builds/Patch/{_settings.Author}/{gameVersion}/{_settings.Platform}/Assets"
            : ExpandTemplate(uri, gameVersion);
        return storageHost + "/" + path.Trim('/');
    }

    /// <summary>
    /// Replacement order matters: the "${...}" forms run before the bare "{...}" forms, because
    /// "${Author}" contains "{Author}" and would otherwise leave a stray "$". The "$" forms ignore
    /// case, while the bare forms are case-sensitive. Example: "Builds/{Author}/${version}/" with
    /// Author "A" and version "1.2" becomes "Builds/A/1.2".
    /// </summary>
    private string ExpandTemplate(string template, string gameVersion) =>
        template.Replace("${Author}", _settings.Author, StringComparison.OrdinalIgnoreCase)
            .Replace("${Environment.Author}", _settings.Author, StringComparison.OrdinalIgnoreCase)
            .Replace("${Channel}", _settings.Channel, StringComparison.OrdinalIgnoreCase)
            .Replace("${Environment.Channel}", _settings.Channel, StringComparison.OrdinalIgnoreCase)
            .Replace("${GameVersion}", gameVersion, StringComparison.OrdinalIgnoreCase)
            .Replace("${Version}", gameVersion, StringComparison.OrdinalIgnoreCase)
            .Replace("${Environment.Version}", gameVersion, StringComparison.OrdinalIgnoreCase)
            .Replace("${Platform}", _settings.Platform, StringComparison.OrdinalIgnoreCase)
            .Replace("${Environment.Platform}", _settings.Platform, StringComparison.OrdinalIgnoreCase)
            .Replace("${AppName}", _settings.AppName, StringComparison.OrdinalIgnoreCase)
            .Replace("${Environment.AppName}", _settings.AppName, StringComparison.OrdinalIgnoreCase)
            .Replace("${StoragePublic}", _settings.StoragePublic.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            .Replace("${Environment.StoragePublic}", _settings.StoragePublic.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            .Replace("{Author}", _settings.Author)
            .Replace("{Channel}", _settings.Channel)
            .Replace("{GameVersion}", gameVersion)
            .Replace("{Platform}", _settings.Platform)
            .Replace("{AppName}", _settings.AppName)
            .TrimEnd('/');

    public async Task<UpdateCheckResult> CheckAsync(
        RemoteLauncherConfig remote,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct = default)
    {
        var gameVersion = remote.ResolveGameVersion();
        var localGame = LocalGameVersion;
        // With no local game version, the patch marker is reported as "0" without reading any
        // file.
        var localPatch = string.IsNullOrEmpty(localGame)
            ? "0"
            : LocalPatchVersion(localGame);

        var launcherLatest = string.IsNullOrWhiteSpace(remote.LauncherLatestVersion)
            ? ""
            : remote.LauncherLatestVersion.Trim();
        var needsLauncher = !string.IsNullOrEmpty(launcherLatest)
                            && CompareVersions(launcherLatest, _settings.LauncherVersion) > 0;

        // The game check uses exact text equality, not CompareVersions, so any textual difference,
        // including a remote version that is older, triggers a full game update.
        var versionChanged = !VersionsEqual(localGame, gameVersion);
        var forceGame = remote.GameForce;
        // A missing executable forces a game update but, on its own, not a patch update. That case
        // is covered later, where any game update also forces the patch.
        var needsGame = forceGame || versionChanged || !GameExeExists();
        var needsPatch = forceGame || versionChanged;

        // 版本文件未变时，逐文件 MD5 校验（补齐/替换损坏或旧版本文件）
        if (!needsLauncher)
        {
            if (!needsGame)
            {
                try
                {
                    var gameBase = BuildGameBaseUrl(remote, gameVersion);
                    // If fetching the URL or manifest fails for any reason other than the caller
                    // cancelling, the catch below marks the game for update. A failed check
                    // therefore leads to a re-sync rather than a skipped one.
                    var manifest = await _config.FetchManifestAsync(gameBase + "/Manifest.json", ct, "游戏清单");
                    if (_sync.CountOutdatedFiles(_paths.GameDir, manifest, isPatch: false) > 0)
                        needsGame = true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only the caller's cancellation propagates. Every other failure is absorbed
                    // into the needs-update flag.
                    throw;
                }
                catch (Exception)
                {
                    needsGame = true;
                }
            }

            if (!needsPatch)
            {
                try
                {
                    var patchBase = BuildPatchBaseUrl(remote, gameVersion);
                    // check 阶段必须用 marker="0"：与 UpdateAsync 使用的 PatchVersion 一致
                    var manifest = await _config.FetchXAssetManifestDbAsync(
                        patchBase + "/Manifest.db", "0", ct);
                    // Patch assets are compared under GameAssetsDir with isPatch set, while game
                    // files use GameDir. The two checks are independent, so either can be true
                    // alone.
                    if (_sync.CountOutdatedFiles(_paths.GameAssetsDir, manifest, isPatch: true) > 0)
                        needsPatch = true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    needsPatch = true;
                }
            }
        }

        // 游戏需更新时一并补包
        if (needsGame)
            needsPatch = true;

        return new UpdateCheckResult
        {
            Remote = remote,
            GameVersion = gameVersion,
            PatchVersion = "0",
            LocalGameVersion = localGame,
            LocalPatchVersion = localPatch,
            NeedsGameUpdate = needsGame,
            NeedsPatchUpdate = needsPatch,
            NeedsLauncherUpdate = needsLauncher,
            LauncherLatestVersion = launcherLatest,
            LauncherUrl = remote.LauncherUrl
        };
    }

    public async Task UpdateAsync(
        UpdateCheckResult check,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct = default)
    {
        // Nothing is downloaded while the launcher itself is outdated. The caller is expected to
        // run DownloadLauncherSetupAsync with the same result instead.
        if (check.NeedsLauncherUpdate)
            return;

        var remote = check.Remote;
        var gameVersion = check.GameVersion;
        var patchMarker = check.PatchVersion;

        if (check.NeedsGameUpdate)
        {
            var gameBase = BuildGameBaseUrl(remote, gameVersion);
            var gameManifest = await _config.FetchManifestAsync(
                gameBase + "/Manifest.json", ct, "游戏清单");
            // The two relative prefixes, "<AppName>_Data/Local/" and "Local/", are passed to
            // SyncAsync as preserveRelativePrefixes.
            await _sync.SyncAsync(
                gameBase,
                _paths.GameDir,
                gameManifest,
                progress,
                isPatch: false,
                ct,
                preserveRelativePrefixes: new[]
                {
                    _settings.AppName + "_Data/Local/",
                    "Local/"
                });
            // The version file is written only after SyncAsync completes. If a sync is interrupted
            // or throws, the old version remains and the next CheckAsync detects the mismatch
            // again.
            ConfigService.WriteTextFile(_paths.GameVersionFile, gameVersion);
            _settings.LocalGameVersion = gameVersion;
        }

        if (check.NeedsPatchUpdate)
        {
            var patchBase = BuildPatchBaseUrl(remote, gameVersion);
            var patchManifest = await _config.FetchXAssetManifestDbAsync(
                patchBase + "/Manifest.db", patchMarker, ct);
            await _sync.SyncAsync(
                patchBase,
                _paths.GameAssetsDir,
                patchManifest,
                progress,
                isPatch: true,
                ct);
            // The patch marker is stored under the new game version, so a marker left by an
            // earlier game version is never read for this one.
            ConfigService.WriteTextFile(_paths.PatchVersionFile(gameVersion), patchMarker);
        }
    }
    /// <summary>
    /// 启动器自更新：下载 Setup 安装包到 <c>Downloads</c> 目录（优先使用远程文件名）。
    /// </summary>
    public async Task<string> DownloadLauncherSetupAsync(
        string url,
        string? fallbackFileName = null,
        IProgress<UpdateProgress>? progress = null,
        string? launcherLatestVersion = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("启动器安装包下载地址为空");

        url = url.Trim();
        var versionLabel = string.IsNullOrWhiteSpace(launcherLatestVersion)
            ? "test"
            : launcherLatestVersion.Trim();
        var fallback = string.IsNullOrWhiteSpace(fallbackFileName)
            ? $"RaptorLauncher-Setup-{versionLabel}.exe"
            : fallbackFileName.Trim();
        var downloadsDir = Path.Combine(_paths.Root, "Downloads");
        Directory.CreateDirectory(downloadsDir);

        // Data is written to a fixed temp name and moved to the final name only after the whole
        // body has been read, so dest never holds a partial file. A temp file left by an earlier
        // run is deleted first.
        var temp = Path.Combine(downloadsDir, "launcher-setup.download");
        progress?.Report(new UpdateProgress
        {
            Stage = "launcher-download",
            Percent = 0,
            Text = $"正在下载启动器安装包 ({versionLabel})…",
            NeedsLauncherUpdate = true,
            LauncherLatestVersion = versionLabel,
            LauncherUrl = url
        });

        try
        {
            if (File.Exists(temp))
                File.Delete(temp);

            // ResponseHeadersRead returns once the headers arrive, so the file name can be chosen
            // and the body streamed without buffering the whole installer in memory.
            using var response = await _downloadHttp.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                ct);
            response.EnsureSuccessStatusCode();

            // The file name is resolved from the response headers and URL before the body is read.
            // The fallback name is used only when those give nothing.
            var installerName = ResolveInstallerFileName(response, url, fallback);
            var dest = Path.Combine(downloadsDir, installerName);

            // A missing Content-Length leaves total at 0, which switches progress to a fixed 50%.
            var total = response.Content.Headers.ContentLength ?? 0L;
            var done = 0L;
            var sw = Stopwatch.StartNew();

            await using (var remote = await response.Content.ReadAsStreamAsync(ct))
            await using (var local = new FileStream(
                temp,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await local.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // The elapsed time is floored at 1 ms so the speed calculation never divides
                    // by zero on the first chunk.
                    var elapsed = Math.Max(0.001, sw.Elapsed.TotalSeconds);
                    // Progress is capped at 99 until the file has been moved. For example, 40 MB
                    // of 80 MB reports 50, and 80 of 80 still reports 99 until the final report of
                    // 100.
                    var pct = total > 0
                        ? Math.Min(99.0, done * 100.0 / total)
                        : 50.0;
                    progress?.Report(new UpdateProgress
                    {
                        Stage = "launcher-download",
                        Percent = pct,
                        BytesCompleted = done,
                        BytesTotal = total,
                        SpeedBytesPerSecond = done / elapsed,
                        Text = "正在下载启动器安装包…",
                        NeedsLauncherUpdate = true,
                        LauncherLatestVersion = versionLabel,
                        LauncherUrl = url
                    });
                }
            }

            // An existing installer with the same name is replaced, so downloading the same
            // version again overwrites it.
            if (File.Exists(dest))
                File.Delete(dest);
            File.Move(temp, dest);

            progress?.Report(new UpdateProgress
            {
                Stage = "launcher-download",
                Percent = 100,
                BytesCompleted = done,
                BytesTotal = total > 0 ? total : done,
                Text = "启动器安装包下载完成，准备启动安装程序…",
                NeedsLauncherUpdate = true,
                LauncherLatestVersion = versionLabel,
                LauncherUrl = url
            });
            return dest;
        }
        catch
        {
            // On any failure, including cancellation, the temp file is removed on a best-effort
            // basis and the original exception is rethrown unchanged.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch
            {
                // ignore
            }

            throw;
        }
    }

    /// <summary>
    /// 只下载启动器安装包，由调用方启动安装程序。
    /// </summary>
    public async Task<string> DownloadLauncherSetupAsync(
        UpdateCheckResult check,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // A null or blank LauncherUrl throws here with the config key named in the message. The
        // fallback file name is left null, so the other overload builds it from the version label.
        var url = check.LauncherUrl?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("远程配置缺少启动器安装包下载地址 (Launcher/Url)");

        return await DownloadLauncherSetupAsync(
            url,
            null,
            progress,
            check.LauncherLatestVersion,
            ct);
    }

    /// <summary>
    /// The name is taken from the first source that gives a non-empty result: the typed
    /// Content-Disposition header (FileNameStar, then FileName), then a regex parse of the raw
    /// header, then the last path segment of the URL, then the fallback, then a fixed name. For
    /// example, a URL ending in "/dl/Setup-2.exe" with no header gives "Setup-2.exe".
    /// </summary>
    private string ResolveInstallerFileName(HttpResponseMessage response, string installerUrl, string fallback)
    {
        try
        {
            if (response.Content.Headers.ContentDisposition is { } cd)
            {
                var fromCd = SanitizeDownloadFileName(cd.FileNameStar)
                             ?? SanitizeDownloadFileName(cd.FileName);
                if (!string.IsNullOrEmpty(fromCd))
                    return fromCd;
            }
        }
        catch
        {
            // ignore
        }

        if (response.Content.Headers.TryGetValues("Content-Disposition", out var cdValues))
        {
            var fromRaw = TryParseContentDispositionFileName(string.Join(",", cdValues));
            if (!string.IsNullOrEmpty(fromRaw))
                return fromRaw;
        }

        try
        {
            var fromUrl = SanitizeDownloadFileName(Path.GetFileName(new Uri(installerUrl).AbsolutePath));
            if (!string.IsNullOrEmpty(fromUrl))
                return fromUrl;
        }
        catch
        {
            // ignore
        }

        if (!string.IsNullOrWhiteSpace(fallback))
            return fallback.Trim();

        return "RaptorLauncher-Setup.exe";
    }

    /// <summary>解析 Content-Disposition（支持 filename* 与 filename）。</summary>
    private static string? TryParseContentDispositionFileName(string disposition)
    {
        if (string.IsNullOrWhiteSpace(disposition))
            return null;

        // The extended "filename*=UTF-8''" form is tried first and percent-decoded. For example,
        // "filename*=UTF-8''Setup%20v2.exe" gives "Setup v2.exe".
        var match = Regex.Match(
            disposition,
            @"filename\*\s*=\s*UTF-8''([^;\s]+)",
            RegexOptions.IgnoreCase);
        if (match.Success)
        {
            try
            {
                var raw = Uri.UnescapeDataString(match.Groups[1].Value.Trim().Trim('"'));
                var n = SanitizeDownloadFileName(raw);
                if (!string.IsNullOrEmpty(n))
                    return n;
            }
            catch
            {
                // ignore
            }
        }

        // Next comes a quoted name, which may contain spaces and semicolons.
        match = Regex.Match(
            disposition,
            @"filename\s*=\s*""([^""]+)""",
            RegexOptions.IgnoreCase);
        if (match.Success)
        {
            var n = SanitizeDownloadFileName(match.Groups[1].Value.Trim());
            if (!string.IsNullOrEmpty(n))
                return n;
        }

        // Last comes an unquoted name, which ends at the first semicolon or whitespace.
        match = Regex.Match(
            disposition,
            @"filename\s*=\s*([^;\s]+)",
            RegexOptions.IgnoreCase);
        if (match.Success)
        {
            var n = SanitizeDownloadFileName(match.Groups[1].Value.Trim().Trim('"'));
            if (!string.IsNullOrEmpty(n))
                return n;
        }

        return null;
    }

    private static string? SanitizeDownloadFileName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // GetFileName drops any directory part, so "../x.exe" becomes "x.exe". Each character that
        // is invalid in a file name is then replaced with '_'.
        var name = Path.GetFileName(raw.Trim().Trim('"'));
        if (string.IsNullOrWhiteSpace(name))
            return null;

        foreach (var ch in Path.GetInvalidFileNameChars())
            name = name.Replace(ch, '_');

        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    public ProcessEx Launch(RemoteLauncherConfig? remote = null, AuthSession? session = null)
    {
        // An explicit session takes precedence over the store's current one.
        session ??= _store.Current;
        var exe = Path.Combine(_paths.GameDir, _settings.AppName + ".exe");
        if (!File.Exists(exe))
            throw new InvalidOperationException("游戏尚未下载或缺失");
        // If the game is already running, its existing instance is activated and the launch still
        // throws. This check runs before the login check, so a logged-out user with the game
        // running gets "already running".
        if (_game.IsGameRunning(exe))
        {
            _game.TryActivateRunningGame(exe);
            throw new InvalidOperationException("游戏已在运行");
        }

        if (session is null || string.IsNullOrWhiteSpace(session.Token))
            throw new InvalidOperationException("未登录");

        // The access token is trimmed before being put in the arguments. The arguments are handed
        // to StartGame as a list.
        var args = new List<string>
        {
            "--channel=" + _settings.Channel,
            "--author=" + _settings.Author,
            "--access-token=" + session.Token.Trim()
        };

        var profileArg = AuthSessionStore.EncodeProfileForLaunch(session);
        if (!string.IsNullOrEmpty(profileArg))
            args.Add("--launcher-profile=" + profileArg);

        // The last role and server are read from files the game left in GameLocalDir. A missing,
        // empty or unreadable file simply omits that argument.
        var lastRole = TryReadGameLocalFile("LastSelectName");
        if (!string.IsNullOrEmpty(lastRole))
            args.Add("--last-select-name=" + lastRole);

        var lastServer = TryReadGameLocalFile("LastServerName");
        if (!string.IsNullOrEmpty(lastServer))
            args.Add("--last-server-name=" + lastServer);

        var proc = _game.StartGame(exe, args);
        if (proc is null)
            throw new InvalidOperationException("启动游戏失败");

        // Args is the same argument list joined with single spaces.
        return new ProcessEx { Handle = proc, Args = string.Join(' ', args) };
    }

    private string? TryReadGameLocalFile(string fileName)
    {
        try
        {
            var path = Path.Combine(_paths.GameLocalDir, fileName);
            if (!File.Exists(path))
                return null;
            // After the trim, a leading U+FEFF is removed explicitly, because Trim() does not
            // treat that character as whitespace.
            var text = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim().Trim('\uFEFF');
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch
        {
            return null;
        }
    }

    private bool GameExeExists() =>
        File.Exists(Path.Combine(_paths.GameDir, _settings.AppName + ".exe"));

    /// <summary>版本线全字符串一致（忽略首尾空白与大小写）；CDN 文本里 "1" 与 "1.0.0.0" 不算一致。</summary>
    private static bool VersionsEqual(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A version that fails to parse counts as 0.0.0.0. For example, "1.2.x" compares below any
    /// real version, and two unparseable versions compare equal.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        if (!Version.TryParse(NormalizeVersion(a), out var va))
            va = new Version(0, 0, 0, 0);
        if (!Version.TryParse(NormalizeVersion(b), out var vb))
            vb = new Version(0, 0, 0, 0);
        return va.CompareTo(vb);
    }

    private static string NormalizeVersion(string v)
    {
        v = (v ?? "0").Trim();
        if (string.IsNullOrEmpty(v))
            v = "0";
        var parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var a = parts.Length > 0 ? parts[0].Trim() : "0";
        var b = parts.Length > 1 ? parts[1].Trim() : "0";
        var c = parts.Length > 2 ? parts[2].Trim() : "0";
        var d = parts.Length > 3 ? parts[3].Trim() : "0";
        if (a.Length == 0)
            a = "0";
        if (b.Length == 0)
            b = "0";
        if (c.Length == 0)
            c = "0";
        if (d.Length == 0)
            d = "0";
        return $"{a}.{b}.{c}.{d}";
    }
}

/// <summary>
/// Pairs the started Process with the argument string it was launched with.
/// </summary>
public sealed class ProcessEx
{
    public required Process Handle { get; set; }
    public string Args { get; set; } = "";
}
