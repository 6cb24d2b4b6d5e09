/*
 * Moves or copies an older game install into the current layout's game directory, once, and
 * records the outcome in a marker file so later runs skip. Migrate wraps MigrateCore and turns any
 * exception into a failed result. MigrateCore stops early if the marker exists, if the assets
 * folder already holds files, if no candidate is found, or if the best candidate is the
 * destination itself; every one of these early stops except the first writes the marker. Candidate
 * roots come from LocalAppData folders, uninstall registry entries, configured roots and two fixed
 * LocalAppData locations, and the highest-scoring one is used. It first tries a whole-package
 * transfer of the `_Data` folder, and otherwise falls back to player data followed by the Local
 * subtree, reporting progress in percent bands.
 */
using System.Diagnostics;
using System.IO;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

/// <summary>
/// 旧安装迁移器：只移动/复制游戏资源，不移动启动器文件。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LegacyInstallMigrator
{
    /// <summary>
    /// Stage labels sent in UpdateProgress.Stage; StageGame is also reused as the "Game" folder
    /// name when building the fixed LocalAppData candidate paths.
    /// </summary>
    private const string StageChecking = "Checking";
    private const string StageGame = "Game";
    private const string StagePatch = "Patch";

    private readonly PathLayout _paths;
    private readonly LocalSettings _settings;
    private readonly FileLogger? _log;

    public LegacyInstallMigrator(PathLayout paths, LocalSettings settings, FileLogger? log = null)
    {
        _paths = paths;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Only the existence of this file matters to MigrateCore; WriteMarker fills it with a
    /// timestamp line and a detail line.
    /// </summary>
    public string MarkerFile => Path.Combine(_paths.LauncherDir, "migration.done");

    /// <summary>
    /// Exceptions escaping MigrateCore become a result with Migrated false and no marker written,
    /// so the next call runs the whole detection again.
    /// </summary>
    public LegacyMigrationResult Migrate(IProgress<UpdateProgress>? progress = null)
    {
        try
        {
            return MigrateCore(progress);
        }
        catch (Exception exception)
        {
            _log?.Error("migration unexpected failure", exception);
            return new LegacyMigrationResult { Attempted = true, Migrated = false, Message = "迁移失败：" + exception.Message };
        }
    }

    /// <summary>
    /// Runs the synchronous Migrate on the thread pool; a Progress&lt;T&gt; created on a UI thread
    /// posts its reports back to that thread's context.
    /// </summary>
    public Task<LegacyMigrationResult> MigrateAsync(IProgress<UpdateProgress>? progress = null)
    {
        return Task.Run(() => Migrate(progress));
    }

    private LegacyMigrationResult MigrateCore(IProgress<UpdateProgress>? progress)
    {
        _paths.EnsureDirectories();
        _log?.Info("[Migration.Begin]");

        // This is the only early exit that leaves the marker untouched, since the marker already
        // exists.
        if (File.Exists(MarkerFile))
        {
            _log?.Info("migration skipped: marker exists");
            return new LegacyMigrationResult { Attempted = true, Skipped = true, Message = "已迁移过，跳过" };
        }

        // Any file at any depth counts as populated, while a tree of empty folders does not; the
        // marker is written so this scan is not repeated.
        if (Directory.Exists(_paths.GameAssetsDir) &&
            Directory.EnumerateFiles(_paths.GameAssetsDir, "*", SearchOption.AllDirectories).Any())
        {
            WriteMarker("destination-already-populated");
            _log?.Info("migration skipped: destination already populated");
            return new LegacyMigrationResult { Attempted = true, Skipped = true, Message = "目标目录已存在游戏资源，跳过" };
        }

        progress?.Report(new UpdateProgress { Stage = StageChecking, Text = "正在检测旧安装…" });

        var source = FindBestLegacyInstall();
        if (source is null)
        {
            WriteMarker("no-legacy-install");
            _log?.Info("migration skipped: no legacy install");
            return new LegacyMigrationResult { Attempted = true, Skipped = true, Message = "未发现旧安装，跳过" };
        }

        _log?.Info($"migration source={source.Root} app={source.AppName} score={source.Score}");

        // PathsEqual ignores case and trailing separators, so "C:\Game\" and "c:\game" count as
        // the same folder.
        if (PathsEqual(source.Root, _paths.GameDir))
        {
            WriteMarker("source-is-destination");
            _log?.Info("migration skipped: source is destination");
            return new LegacyMigrationResult { Attempted = true, Skipped = true, SourceRoot = source.Root, Message = "旧安装目录即目标目录，跳过" };
        }

        // Five percent is where the transfer bands start; the whole-package path uses 5–92, and
        // the fallback uses 5–45 then 45–95.
        progress?.Report(new UpdateProgress { Stage = StageChecking, Text = "正在迁移游戏文件…", Percent = 5 });

        long bytes = 0;
        try
        {
            // TryMoveGamePackage returns false when the source lacks `_Data`, when the destination
            // data folder holds any file, or when its transfer threw; the two-step fallback then
            // runs and skips files already at the destination with the same size.
            if (TryMoveGamePackage(source, progress, out var wholeBytes))
            {
                bytes = wholeBytes;
            }
            else
            {
                bytes += MigratePlayerIfNeeded(source, progress);
                bytes += MigrateLocalData(source, progress);
            }

            // The version hint and the marker are written only after a transfer succeeds; a thrown
            // IOException (for example every file failing) lands in the catch below with no
            // marker, so migration is retried.
            TryWriteVersionHint(source);
            WriteMarker("migrated-from=" + source.Root + ";app=" + source.AppName);
            _log?.Info($"[Migration.Done] bytes={bytes} from={source.Root}");
            progress?.Report(new UpdateProgress { Stage = StageChecking, Text = "迁移完成：" + FormatBytes(bytes), Percent = 15 });
            return new LegacyMigrationResult
            {
                Attempted = true,
                Migrated = true,
                SourceRoot = source.Root,
                MigratedBytes = bytes,
                Message = "旧安装迁移完成（" + FormatBytes(bytes) + "）"
            };
        }
        catch (Exception exception)
        {
            _log?.Error("migration failed", exception);
            return new LegacyMigrationResult { Attempted = true, Migrated = false, SourceRoot = source.Root, Message = "迁移失败：" + exception.Message };
        }
    }

    // ---------- 旧安装探测 ----------

    private LegacyInstall? FindBestLegacyInstall()
    {
        // Candidates may repeat the same root through several discovery routes; the grouping at
        // the end collapses them.
        var candidates = new List<LegacyInstall>();

        foreach (var appName in EnumerateCandidateAppNames())
        {
            foreach (var raw in FindRootsForAppName(appName))
            {
                if (!Directory.Exists(raw)) continue;
                if (!MatchesCurrentApp(raw, appName)) continue;
                // Scoring and the recorded name both use the current app name, so a root found
                // under another name still has to hold the current app's exe or assets to score
                // above zero.
                var score = ScoreRoot(raw, _settings.AppName);
                if (score <= 0) continue;
                candidates.Add(new LegacyInstall(raw, _settings.AppName, score));
            }
        }

        // Read by reflection, so a settings type without this property gives null and the loop
        // runs over an empty list.
        var extra = TryGetStringList(_settings, "LegacyInstallRoots");
        foreach (var raw in extra ?? [])
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Environment variables are expanded after trimming, so an entry such as "
            // %LOCALAPPDATA%\Old " becomes an absolute path before the existence check.
            var exp = Environment.ExpandEnvironmentVariables(raw.Trim());
            if (!Directory.Exists(exp)) continue;
            // The assets-only match path needs the detected exe name to equal the current app
            // name; otherwise the root needs both the current exe and its `_Data` folder.
            if (!MatchesCurrentApp(exp, DetectAppNameInRoot(exp) ?? string.Empty)) continue;
            var score = ScoreRoot(exp, _settings.AppName);
            if (score <= 0) continue;
            candidates.Add(new LegacyInstall(exp, _settings.AppName, score));
        }

        TryAddSharedLegacyRaptorGame(candidates);
        TryAddPreviousLocalAppDataModeGame(candidates);

        // Roots are grouped by full path, case-insensitively and without trailing separators, and
        // the best score in each group is kept. For example, a root with the exe and 2,000,000
        // asset bytes scores 3,000,000 and beats an exe-only root at 1,000,000; on equal scores
        // the earlier candidate wins because OrderByDescending keeps input order.
        return candidates
            .GroupBy(c => Path.GetFullPath(c.Root).TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Score).First())
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();
    }

    private void TryAddSharedLegacyRaptorGame(List<LegacyInstall> candidates)
    {
        try
        {
            // Fixed location LocalAppData\Raptor\Game; it is skipped when it is the current game
            // directory, since moving a folder onto itself is meaningless.
            var sharedRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Raptor",
                StageGame);
            if (!Directory.Exists(sharedRoot)) return;
            if (PathsEqual(sharedRoot, _paths.GameDir)) return;
            if (!MatchesCurrentApp(sharedRoot, _settings.AppName)) return;
            var score = ScoreRoot(sharedRoot, _settings.AppName);
            if (score > 0)
            {
                candidates.Add(new LegacyInstall(sharedRoot, _settings.AppName, score));
                _log?.Info($"legacy shared Raptor\\Game candidate score={score}");
            }
        }
        catch (Exception exception)
        {
            // Failures here are only logged, so a problem with this one location does not stop the
            // other candidates from being used.
            _log?.Warn("TryAddSharedLegacyRaptorGame: " + exception.Message);
        }
    }

    private void TryAddPreviousLocalAppDataModeGame(List<LegacyInstall> candidates)
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // NormalizeAppMode trims the mode, and a blank mode gives the folder name "Raptor-".
            var modeFolder = "Raptor-" + NormalizeAppMode(_settings.AppMode);
            var modeRoot = Path.Combine(localAppData, modeFolder, StageGame);
            if (!Directory.Exists(modeRoot)) return;
            if (PathsEqual(modeRoot, _paths.GameDir)) return;
            if (!MatchesCurrentApp(modeRoot, _settings.AppName)) return;
            var score = ScoreRoot(modeRoot, _settings.AppName);
            if (score > 0)
            {
                candidates.Add(new LegacyInstall(modeRoot, _settings.AppName, score));
                _log?.Info($"legacy LocalAppData {modeFolder}\\Game candidate score={score}");
            }
        }
        catch (Exception exception)
        {
            _log?.Warn("TryAddPreviousLocalAppDataModeGame: " + exception.Message);
        }
    }

    private IEnumerable<string> EnumerateCandidateAppNames()
    {
        // The case-insensitive set drops duplicate names so the same LocalAppData folder and
        // registry key are not probed twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            seen.Add(name.Trim());
        }

        Add(_settings.AppName);
        // For example, Channel "beta" and AppMode " Dev " give "Raptor-beta-Dev"; a null Channel
        // concatenates as empty.
        Add("Raptor-" + _settings.Channel + "-" + NormalizeAppMode(_settings.AppMode));
        foreach (var name in TryGetStringList(_settings, "LegacyAppNames") ?? [])
        {
            Add(name);
        }

        return seen;
    }

    private bool MatchesCurrentApp(string root, string detectedOrCandidateName)
    {
        var current = _settings.AppName;
        // Without a current app name no file names can be built, so nothing matches.
        if (string.IsNullOrWhiteSpace(current)) return false;

        var exe = Path.Combine(root, current + ".exe");
        var data = Path.Combine(root, current + "_Data");
        // A root with both the exe and its `_Data` folder matches whatever name it was found
        // under.
        if (File.Exists(exe) && Directory.Exists(data)) return true;

        if (!string.IsNullOrWhiteSpace(detectedOrCandidateName) &&
            detectedOrCandidateName.Equals(current, StringComparison.OrdinalIgnoreCase))
        {
            var assets = Path.Combine(root, current + "_Data", "Local", "Assets");
            if (Directory.Exists(assets)) return true;
        }

        return false;
    }

    private static IEnumerable<string> FindRootsForAppName(string appName)
    {
        // The LocalAppData path is yielded without an existence check because the caller filters
        // with Directory.Exists. The registry is read only once enumeration reaches the second
        // item.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(localAppData, appName);

        var registryInstall = TryReadInstallLocationFromRegistry(appName);
        if (!string.IsNullOrWhiteSpace(registryInstall))
            yield return registryInstall;
    }

    /// <summary>
    /// Checks the per-user uninstall key, then the machine key, then the 32-bit view under
    /// WOW6432Node. The first InstallLocation that names an existing directory wins and is returned
    /// without trailing separators; any registry error yields null.
    /// </summary>
    private static string? TryReadInstallLocationFromRegistry(string appName)
    {
        const string subKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        try
        {
            foreach (var baseKey in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using var key = baseKey.OpenSubKey(subKey + appName);
                if (key?.GetValue("InstallLocation") is string install &&
                    !string.IsNullOrWhiteSpace(install) &&
                    Directory.Exists(install))
                {
                    return install.Trim().TrimEnd('\\', '/');
                }
            }

            using var wow = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + appName);
            if (wow?.GetValue("InstallLocation") is string wowInstall &&
                !string.IsNullOrWhiteSpace(wowInstall) &&
                Directory.Exists(wowInstall))
            {
                return wowInstall.Trim().TrimEnd('\\', '/');
            }
        }
        catch
        {
        }

        return null;
    }

    private static string? DetectAppNameInRoot(string root)
    {
        try
        {
            // Returns the first top-level exe that has a sibling folder named after it plus
            // `_Data`. Enumeration order is not specified, so with several such pairs the choice
            // is not defined; unreadable roots give null.
            return Directory.EnumerateFiles(root, "*.exe", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileNameWithoutExtension)
                .FirstOrDefault(n => n is not null && Directory.Exists(Path.Combine(root, n + "_Data")));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The score is 1,000,000 if the exe exists, plus the total size of at most 8000 files under
    /// `_Data\Local\Assets`. For example, no exe and three assets totalling 500 bytes gives 500,
    /// and neither gives 0, which callers reject. Large asset folders can outrank an exe-only root.
    /// </summary>
    private static long ScoreRoot(string root, string appName)
    {
        long score = 0;
        var exe = Path.Combine(root, appName + ".exe");
        var assets = Path.Combine(root, appName + "_Data", "Local", "Assets");
        if (File.Exists(exe)) score += 1_000_000;
        if (!Directory.Exists(assets)) return score;
        try
        {
            // Files that cannot be read add 0; if enumeration itself throws, the partial sum is
            // discarded and only the exe points remain.
            score += Directory.EnumerateFiles(assets, "*", SearchOption.AllDirectories)
                .Take(8000)
                .Sum(f =>
                {
                    try { return new FileInfo(f).Length; }
                    catch { return 0L; }
                });
        }
        catch
        {
        }
        return score;
    }

    // ---------- 搬迁 ----------

    private bool TryMoveGamePackage(LegacyInstall source, IProgress<UpdateProgress>? progress, out long bytes)
    {
        bytes = 0;
        var sourceExe = Path.Combine(source.Root, source.AppName + ".exe");
        var sourceData = Path.Combine(source.Root, source.AppName + "_Data");
        var destExe = Path.Combine(_paths.GameDir, _settings.AppName + ".exe");
        // The whole-package path requires that this folder is missing or holds only empty folders,
        // so nothing already installed is overwritten.
        var destData = _paths.GameDataDir;

        if (!Directory.Exists(sourceData))
        {
            return false;
        }

        if (!IsEffectivelyEmpty(destData))
        {
            return false;
        }

        try
        {
            if (Directory.Exists(destData))
            {
                // Removes the empty destination tree so the transfer recreates it from the source
                // layout.
                Directory.Delete(destData, true);
            }

            Directory.CreateDirectory(_paths.GameDir);
            // Moving is chosen only when the source and the game directory share a path root;
            // across drives the files are copied and the originals stay.
            var preferMove = SameVolume(sourceData, _paths.GameDir);
            bytes = TransferDirectoryWithProgress(sourceData, destData, preferMove, null, progress,
                stage: StageGame, phaseText: "正在迁移游戏数据…", pctStart: 5, pctEnd: 92);
            _log?.Info($"migration {(preferMove ? "moved" : "copied")} _Data: {sourceData} -> {destData} bytes={bytes}");

            // The exe goes only to a destination that lacks one; TransferFile never throws, so an
            // exe failure just adds 0 bytes.
            if (File.Exists(sourceExe) && !File.Exists(destExe))
            {
                bytes += TransferFile(sourceExe, destExe, preferMove);
            }

            // BytesTotal equals BytesCompleted here, so a consumer reading the two fields sees
            // this phase as complete.
            progress?.Report(new UpdateProgress
            {
                Stage = StagePatch,
                Percent = 95,
                BytesCompleted = bytes,
                BytesTotal = bytes,
                Text = "正在收尾本地缓存…"
            });

            return true;
        }
        catch (Exception exception)
        {
            _log?.Warn("migration whole-package transfer failed, fall back: " + exception.Message);
            try
            {
                // The destination data folder may have been deleted above, so the layout
                // directories are recreated before the fallback path runs.
                _paths.EnsureDirectories();
            }
            catch
            {
            }

            bytes = 0;
            return false;
        }
    }

    private long MigratePlayerIfNeeded(LegacyInstall source, IProgress<UpdateProgress>? progress)
    {
        var destExe = Path.Combine(_paths.GameDir, _settings.AppName + ".exe");
        var sourceExe = Path.Combine(source.Root, source.AppName + ".exe");
        var sourceData = Path.Combine(source.Root, source.AppName + "_Data");
        if (!Directory.Exists(sourceData) && !File.Exists(sourceExe))
        {
            return 0;
        }

        long migratedBytes = 0;
        if (Directory.Exists(sourceData))
        {
            // Moving is allowed only into an empty data folder on the same volume; otherwise files
            // are copied and the source install stays intact.
            var preferMove = SameVolume(sourceData, _paths.GameDataDir) && IsEffectivelyEmpty(_paths.GameDataDir);
            // The "Local" prefix becomes "Local/" and excludes only that subtree (a file named
            // "LocalSettings" is still copied); MigrateLocalData handles Local afterwards in the
            // 45–95 band.
            migratedBytes += TransferDirectoryWithProgress(
                sourceData,
                _paths.GameDataDir,
                preferMove,
                skipRelativePrefixes: ["Local"],
                progress: progress,
                stage: StageGame,
                phaseText: "正在迁移游戏数据…",
                pctStart: 5,
                pctEnd: 45);
        }

        if (File.Exists(sourceExe) && !File.Exists(destExe))
        {
            migratedBytes += TransferFile(sourceExe, destExe, SameVolume(sourceExe, destExe));
        }

        return migratedBytes;
    }

    private long MigrateLocalData(LegacyInstall source, IProgress<UpdateProgress>? progress)
    {
        var sourceLocal = Path.Combine(source.Root, source.AppName + "_Data", "Local");
        if (!Directory.Exists(sourceLocal))
        {
            return 0;
        }

        // An empty leftover Local tree is removed first; failures are ignored because the transfer
        // creates any folders it needs.
        if (IsEffectivelyEmpty(_paths.GameLocalDir) && Directory.Exists(_paths.GameLocalDir))
        {
            try
            {
                Directory.Delete(_paths.GameLocalDir, true);
            }
            catch
            {
            }
        }

        var preferMove = SameVolume(sourceLocal, _paths.GameLocalDir);
        return TransferDirectoryWithProgress(
            sourceLocal,
            _paths.GameLocalDir,
            preferMove,
            null,
            progress,
            stage: StagePatch,
            phaseText: "正在迁移本地数据…",
            pctStart: 45,
            pctEnd: 95);
    }

    /// <summary>
    /// A missing folder, or one holding only empty subfolders at any depth, counts as empty. An
    /// access error counts as not empty, so callers neither delete it nor move into it.
    /// </summary>
    private static bool IsEffectivelyEmpty(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return true;
        }

        try
        {
            foreach (var item in Directory.EnumerateFileSystemEntries(dir))
            {
                if (File.Exists(item))
                {
                    return false;
                }

                if (Directory.Exists(item) && !IsEffectivelyEmpty(item))
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private void TryWriteVersionHint(LegacyInstall source)
    {
        // An existing version file is left alone; only a missing one gets a hint.
        if (File.Exists(_paths.GameVersionFile))
        {
            return;
        }

        try
        {
            var subKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + source.AppName;
            // HKLM is tried only when the per-user key itself is missing; a per-user key without
            // DisplayVersion skips straight to the file-name fallback.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey)
                ?? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
            if (key?.GetValue("DisplayVersion") is string version && !string.IsNullOrWhiteSpace(version))
            {
                ConfigService.WriteTextFile(_paths.GameVersionFile, version.Trim());
                return;
            }
        }
        catch
        {
        }

        try
        {
            if (!Directory.Exists(_paths.GameLocalDir))
            {
                return;
            }

            // The fallback uses the file in Local with the greatest name made only of digits and
            // dots, containing at least one dot. Names compare as versions, so "10.0" sorts above
            // "9.0".
            var best = Directory.EnumerateFiles(_paths.GameLocalDir)
                .Select(Path.GetFileName)
                .Where(n => n is not null && n.Count(c => c == '.') >= 1 && n.All(c => char.IsDigit(c) || c == '.'))
                .OrderByDescending(n => n!, Comparer<string>.Create(UpdateOrchestrator.CompareVersions))
                .FirstOrDefault();
            if (!string.IsNullOrEmpty(best))
            {
                ConfigService.WriteTextFile(_paths.GameVersionFile, best);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The "o" format writes a round-trip ISO 8601 timestamp. A failed write is ignored, so the
    /// detection just runs again on the next start.
    /// </summary>
    private void WriteMarker(string detail)
    {
        try
        {
            File.WriteAllText(MarkerFile, $"{DateTimeOffset.Now:o}\n{detail}\n");
        }
        catch
        {
        }
    }

    // ---------- 基础 IO ----------

    private static bool SameVolume(string a, string b)
    {
        // Compares path roots case-insensitively, so "C:\a" and "c:\b" count as the same volume
        // and "C:\a" and "D:\a" do not.
        return string.Equals(
            Path.GetPathRoot(Path.GetFullPath(a)),
            Path.GetPathRoot(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool PathsEqual(string a, string b)
    {
        return string.Equals(
            Path.GetFullPath(a).TrimEnd('\\', '/'),
            Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>单文件搬迁：优先 Move，跨盘则 Copy。返回搬迁字节数；目标已存在则跳过返 0。</summary>
    private static long TransferFile(string src, string dest, bool preferMove)
    {
        // The size is read before the existence check, so a missing source throws into the outer
        // catch and returns 0. A failed move falls back to a copy that leaves the source in place.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var size = new FileInfo(src).Length;
            if (File.Exists(dest))
            {
                return 0;
            }

            try
            {
                if (preferMove)
                {
                    File.Move(src, dest);
                }
                else
                {
                    File.Copy(src, dest, false);
                }
            }
            catch
            {
                File.Copy(src, dest, false);
            }

            return size;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 目录搬迁（带百分比）：
    /// 先列出源目录全部文件算总大小；同卷则按文件 Move；
    /// 跨盘则 Copy 保留原文件。单个文件失败跳过，不影响整体；全部失败则抛出，迁移失败、下次重试。
    /// </summary>
    private long TransferDirectoryWithProgress(
        string sourceDir, string destDir,
        bool preferMove,
        IEnumerable<string>? skipRelativePrefixes,
        IProgress<UpdateProgress>? progress,
        string stage, string phaseText,
        double pctStart, double pctEnd)
    {
        if (!Directory.Exists(sourceDir))
        {
            return 0;
        }

        // Prefixes are normalized to forward slashes with one trailing slash, matching the relNorm
        // form built for each file below.
        var prefixes = (skipRelativePrefixes ?? Array.Empty<string>()).Select(NormalizePrefix).ToArray();
        var files = new List<(string Src, string Rel, long Size)>();
        long totalBytes = 0;

        // During the scan, percent stays at pctStart and BytesTotal is 0 while BytesCompleted
        // grows; reports come at most every 200 ms.
        var scanSw = Stopwatch.StartNew();
        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, file);
            var relNorm = rel.Replace('\\', '/');
            if (prefixes.Any(p => relNorm.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            long size;
            try
            {
                size = new FileInfo(file).Length;
            }
            catch
            {
                // Files whose size cannot be read are left out of the list and the total, so they
                // are neither transferred nor counted as failures.
                continue;
            }

            files.Add((file, rel, size));
            totalBytes += size;

            if (progress is not null && scanSw.ElapsedMilliseconds >= 200)
            {
                progress.Report(new UpdateProgress
                {
                    Stage = stage,
                    Percent = pctStart,
                    BytesCompleted = totalBytes,
                    BytesTotal = 0,
                    Text = "扫描旧文件…" + FormatBytes(totalBytes)
                });
                scanSw.Restart();
            }
        }

        // With nothing to transfer, the method returns before creating destDir, so no empty
        // destination folder appears.
        if (files.Count == 0)
        {
            return 0;
        }

        Directory.CreateDirectory(destDir);

        // 源目录与目标目录必须同卷才能安全 Move（否则退回 Copy）
        bool canMove = preferMove && SameVolume(sourceDir, destDir);

        long done = 0;
        var failed = 0;
        var sw = Stopwatch.StartNew();
        long lastReportMs = 0;

        // Transfer reports are throttled to one per 150 ms unless forced. The done/total fraction
        // is mapped into the caller's band; for example, pctStart 5, pctEnd 92 and 50 of 100 bytes
        // done give 48.5 percent. Speed is bytes done divided by elapsed seconds.
        void ReportTransfer(bool force)
        {
            if (progress is null)
            {
                return;
            }

            var now = sw.ElapsedMilliseconds;
            if (!force && now - lastReportMs < 150)
            {
                return;
            }

            lastReportMs = now;
            double frac = totalBytes <= 0 ? 1 : Math.Clamp((double)done / totalBytes, 0, 1);
            double pct = pctStart + (pctEnd - pctStart) * frac;
            double speed = done <= 0 || now <= 0 ? 0 : done / (now / 1000.0);
            progress.Report(new UpdateProgress
            {
                Stage = stage,
                Percent = pct,
                BytesCompleted = done,
                BytesTotal = totalBytes,
                SpeedBytesPerSecond = speed,
                Text = phaseText
            });
        }

        foreach (var f in files)
        {
            try
            {
                var destFile = Path.Combine(destDir, f.Rel);
                Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);

                // 目标已存在同大小：视为已迁移，跳过（幂等）
                if (File.Exists(destFile))
                {
                    try
                    {
                        var existing = new FileInfo(destFile).Length;
                        // A destination file of equal size counts as already transferred, which
                        // lets a rerun after a partial move finish; in move mode its source copy
                        // is deleted. A size mismatch falls through and overwrites the file.
                        if (existing == f.Size)
                        {
                            done += f.Size;
                            if (canMove)
                            {
                                TryDeleteFileQuiet(f.Src);
                            }
                            ReportTransfer(false);
                            continue;
                        }
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (canMove)
                    {
                        // Windows 下 File.Move 不能覆盖已存在的目标
                        if (File.Exists(destFile))
                        {
                            File.Delete(destFile);
                        }

                        File.Move(f.Src, destFile);
                    }
                    else
                    {
                        File.Copy(f.Src, destFile, true);
                    }
                }
                catch (Exception moveEx)
                {
                    // A failed move or copy is retried as an overwriting copy; in move mode the
                    // source is then deleted so the result still matches a move. If this copy
                    // throws too, the outer catch counts the file as failed.
                    _log?.Warn($"transfer move failed, fallback copy: {Path.GetFileName(f.Src)} ({moveEx.Message})");
                    File.Copy(f.Src, destFile, true);
                    if (canMove)
                    {
                        TryDeleteFileQuiet(f.Src);
                    }
                }

                done += f.Size;
                ReportTransfer(false);
            }
            catch (Exception exception)
            {
                // Failed files add nothing to done, so the returned byte count covers only files
                // transferred or already present.
                failed++;
                _log?.Warn($"migrate file failed, skipped: {f.Src} ({exception.Message})");
            }
        }

        ReportTransfer(true);
        // Only a total failure throws; for example, with 10 files and 9 failures the bytes of the
        // one success are returned.
        if (failed == files.Count)
        {
            throw new IOException("旧文件全部迁移失败：" + sourceDir);
        }

        // 同卷 Move 后清理旧空目录
        if (canMove)
        {
            TryDeleteEmptyDirs(sourceDir);
        }

        return done;
    }

    private static void TryDeleteFileQuiet(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Directories are sorted by path length, longest first, so each child is visited before its
    /// parent and a chain of empty folders collapses in one pass; the root goes last if empty, and
    /// errors are ignored.
    /// </summary>
    private static void TryDeleteEmptyDirs(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        try
        {
            foreach (var d in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(d).Any())
                    {
                        Directory.Delete(d);
                    }
                }
                catch
                {
                }
            }

            if (!Directory.EnumerateFileSystemEntries(root).Any())
            {
                Directory.Delete(root);
            }
        }
        catch
        {
        }
    }

    private static string NormalizePrefix(string p)
    {
        // For example, "\Local" and "Local" both become "Local/", while "Local/" is kept as it is.
        p = p.Replace('\\', '/').TrimStart('/');
        return p.EndsWith('/') ? p : p + "/";
    }

    /// <summary>
    /// Uses binary units, so 1536 becomes "1.5 KB" and 5,242,880 becomes "5.00 MB". The decimal
    /// separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.00} MB";
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.00} GB";
    }

    // ---------- 反射辅助（支持新旧 LocalSettings schema）----------

    private static string NormalizeAppMode(string? mode)
    {
        if (!string.IsNullOrWhiteSpace(mode))
        {
            return mode.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Reflection lets settings types without the property return null instead of failing.
    /// Non-string and blank items are dropped and the rest are trimmed. A plain string property
    /// enumerates as chars, none of which is a string, so it gives an empty list.
    /// </summary>
    private static IReadOnlyList<string>? TryGetStringList(object? settings, string propertyName)
    {
        try
        {
            var prop = settings?.GetType().GetProperty(propertyName);
            if (prop?.GetValue(settings) is not System.Collections.IEnumerable enumerable)
            {
                return null;
            }

            var list = new List<string>();
            foreach (var item in enumerable)
            {
                if (item is string s && !string.IsNullOrWhiteSpace(s))
                {
                    list.Add(s.Trim());
                }
            }

            return list;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Root and AppName build the source exe and `_Data` paths during transfer; Score only ranks
    /// candidates.
    /// </summary>
    private sealed record LegacyInstall(string Root, string AppName, long Score);
}
