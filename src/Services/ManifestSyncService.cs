/*
 * Brings a local directory in line with a remote file manifest by finding stale entries, pruning
 * local files the manifest does not list, downloading the stale entries in parallel with resume
 * and retry, and then saving the manifest locally. SyncAsync drives the flow: CollectOutdated
 * checks each entry with IsUpToDate and the saved local manifest, and the cleanup loop removes
 * extras. Each outdated entry then passes through a shared semaphore into DownloadFileAsync, which
 * retries DownloadOnceAsync, whose FinalizeTemp verifies the ".download" temp file and moves it
 * into place. Patch mode uses Manifest.db, the XAsset hash and md5-suffixed URLs, while game mode
 * uses Manifest.json and the plain MD5. Progress is a shared byte counter, and a failed attempt
 * subtracts the bytes it reported.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

public sealed class ManifestSyncService
{
    private readonly HttpClient _http;
    private readonly int _concurrency;
    private readonly int _retryCount;
    private readonly int _retryBackoffMs;
    private readonly FileLogger? _log;

    public ManifestSyncService(
        HttpClient http,
        int concurrency = 8,
        int retryCount = 3,
        int retryBackoffMs = 1000,
        FileLogger? log = null)
    {
        _http = http;
        // Values are clamped so the semaphore always gets a positive count, retryCount 0 means a
        // single attempt, and a backoff of 0 retries at once.
        _concurrency = Math.Max(1, concurrency);
        _retryCount = Math.Max(0, retryCount);
        _retryBackoffMs = Math.Max(0, retryBackoffMs);
        _log = log;
    }

    /// <summary>
    /// Runs the same hash check that SyncAsync uses, reporting "check" progress, but never deletes
    /// or downloads anything.
    /// </summary>
    public int CountOutdatedFiles(string targetDir, FileManifest remote, bool isPatch,
        IProgress<UpdateProgress>? progress = null)
    {
        return CollectOutdated(targetDir, remote, isPatch, progress).Count;
    }

    public async Task SyncAsync(
        string baseUrl,
        string targetDir,
        FileManifest remote,
        IProgress<UpdateProgress>? progress,
        bool isPatch,
        CancellationToken ct,
        IReadOnlyList<string>? preserveRelativePrefixes = null)
    {
        // A trailing slash is removed because BuildDownloadUrl joins with "/", so "base/" plus
        // "a.bin" gives "base/a.bin" rather than "base//a.bin".
        baseUrl = baseUrl.TrimEnd('/');
        Directory.CreateDirectory(targetDir);
        var stageName = isPatch ? "patch" : "game";
        var preserve = preserveRelativePrefixes ?? Array.Empty<string>();
        // Stale entries are found before cleanup runs, and cleanup only deletes files the remote
        // manifest does not list, so the order does not change the result.
        var outdated = CollectOutdated(targetDir, remote, isPatch, progress);
        // Unknown or negative sizes count as zero, so they add nothing to the byte total shown in
        // progress.
        var totalBytes = outdated.Sum(e => Math.Max(0L, e.Size));
        _log?.Info($"ManifestSync begin stage={stageName} need={outdated.Count}/{remote.Files.Count} bytes={totalBytes}");
        var remoteIndex = new HashSet<string>(remote.Files.Select(e => Normalize(e.Path)), StringComparer.OrdinalIgnoreCase);
        // Each prefix gets a trailing "/", so "saves" keeps "saves/a.dat" but not
        // "savesold/a.dat".
        var preserveNorm = preserve.Select(NormalizePreservePrefix).Where(p => p.Length > 0).ToArray();
        var removed = 0;
        // Any failure while enumerating ends the cleanup quietly, and the sync goes on to the
        // downloads.
        try
        {
            foreach (var path in Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories))
            {
                var rel = Normalize(Path.GetRelativePath(targetDir, path));
                // Local manifest files, the version file and partial ".download" files are kept,
                // and keeping the partial files lets DownloadOnceAsync resume them.
                if (rel.Equals("Manifest.json", StringComparison.OrdinalIgnoreCase)
                    || rel.Equals("Manifest.json.md5", StringComparison.OrdinalIgnoreCase)
                    || rel.Equals("Manifest.db", StringComparison.OrdinalIgnoreCase)
                    || rel.Equals("version", StringComparison.OrdinalIgnoreCase)
                    || rel.EndsWith(".download", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // This check runs before the preserve and remote-index checks, so a ".raptor-meta"
                // file is deleted even under a preserved prefix or when the manifest lists it.
                if (rel.EndsWith(".raptor-meta", StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(path); removed++; } catch { }
                    continue;
                }
                if (IsPreserved(rel, preserveNorm))
                {
                    continue;
                }
                if (remoteIndex.Contains(rel))
                {
                    continue;
                }
                try
                {
                    File.Delete(path);
                    removed++;
                }
                catch
                {
                    // 忽略被占用或无权限的额外文件
                }
            }
        }
        catch { }

        // This return comes after cleanup, so extra files are still removed when nothing needs
        // downloading, and the local manifest is not rewritten.
        if (outdated.Count == 0)
        {
            progress?.Report(new UpdateProgress
            {
                Stage = isPatch ? "patch" : "game",
                Percent = 100,
                Text = "已是最新"
            });
            return;
        }

        // Used only as a divisor, so when every outdated entry has size 0 the percentage is
        // computed against 1 instead of dividing by zero.
        var totalAll = Math.Max(1L, totalBytes);
        long completed = 0;
        var sw = Stopwatch.StartNew();
        // Every entry's task is started at once, but only _concurrency of them get past the gate
        // at the same time.
        using var gate = new SemaphoreSlim(_concurrency);
        // Failures are collected instead of thrown, so one bad file does not stop the other
        // downloads, and all failures are raised together at the end.
        var errors = new ConcurrentBag<Exception>();

        async Task DownloadEntryAsync(ManifestEntry e)
        {
            var relative = Normalize(e.Path);
            // The wait sits outside the try, so a wait cancelled before acquiring the gate never
            // reaches Release.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A null result means the path resolves outside targetDir or is invalid; it is
                // recorded as an error, which fails the whole sync at the end.
                var localPath = ResolveLocalPath(targetDir, relative);
                if (localPath is null)
                {
                    var pathError = new InvalidOperationException($"清单路径无效: {e.Path}");
                    _log?.Error($"download fail: {relative}", pathError);
                    errors.Add(pathError);
                    return;
                }
                var url = BuildDownloadUrl(baseUrl, relative, e, isPatch);
                // Downloads call this concurrently, and Interlocked.Add keeps the counter correct,
                // including negative rollbacks from retries. For example, 30 MB done of 60 MB
                // gives 50; the value is capped at 99.9 so only the final report shows 100. MB
                // figures use integer division, so 1.5 MB displays as 1MB.
                Action<long> onBytes = n =>
                {
                    var now = Interlocked.Add(ref completed, n);
                    var pct = Math.Min(99.9, now * 100.0 / totalAll);
                    progress?.Report(new UpdateProgress
                    {
                        Stage = isPatch ? "patch" : "game",
                        Percent = pct,
                        BytesCompleted = now,
                        BytesTotal = totalBytes,
                        SpeedBytesPerSecond = now / Math.Max(0.001, sw.Elapsed.TotalSeconds),
                        Text = $"{(isPatch ? "下载补丁资源" : "下载游戏包")}" +
                               $" {now / 1048576:F0}MB/{totalBytes / 1048576:F0}MB"
                    });
                };
                try
                {
                    await DownloadFileAsync(url, localPath, e, isPatch, onBytes, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _log?.Error($"download fail: {relative}", ex);
                    errors.Add(ex);
                }
            }
            finally
            {
                gate.Release();
            }
        }

        await Task.WhenAll(outdated.Select(DownloadEntryAsync)).ConfigureAwait(false);
        // Throwing here skips writing the local manifest, so the next run hashes and checks files
        // again rather than trusting a partial sync.
        if (!errors.IsEmpty)
        {
            _log?.Error($"ManifestSync failed errors={errors.Count}");
            throw new AggregateException("同步失败", errors);
        }
        _log?.Info($"ManifestSync done stage={stageName} files={outdated.Count} bytes={totalBytes} elapsed={sw.Elapsed.TotalSeconds:F1}s");

        // The manifest is written only after every download succeeded; IsUpToDate later trusts it
        // to skip hashing. Patch mode also removes any Manifest.json so only one local manifest
        // format is left.
        if (isPatch)
        {
            await File.WriteAllTextAsync(Path.Combine(targetDir, "Manifest.db"),
                FormatXAssetManifestDb(remote), ct).ConfigureAwait(false);
            try
            {
                var legacyJson = Path.Combine(targetDir, "Manifest.json");
                if (File.Exists(legacyJson))
                {
                    File.Delete(legacyJson);
                }
            }
            catch { }
        }
        else
        {
            await File.WriteAllTextAsync(Path.Combine(targetDir, "Manifest.json"),
                JsonSerialize(remote), ct).ConfigureAwait(false);
        }

        // This is where a successful download run reaches 100%, because byte-level reports stop at
        // 99.9.
        progress?.Report(new UpdateProgress
        {
            Stage = isPatch ? "patch" : "game",
            Percent = 100,
            BytesCompleted = totalBytes,
            BytesTotal = totalBytes,
            Text = "同步完成"
        });
    }

    /// <summary>
    /// Returns the remote entries whose local file is missing, unresolvable or stale. It collects
    /// them in a ConcurrentBag, so the returned order does not follow the manifest.
    /// </summary>
    private List<ManifestEntry> CollectOutdated(string targetDir, FileManifest remote, bool isPatch,
        IProgress<UpdateProgress>? progress = null)
    {
        var localIndex = TryLoadLocalManifestIndex(targetDir, isPatch);
        var outdated = new ConcurrentBag<ManifestEntry>();

        var total = remote.Files.Count;
        if (total == 0)
        {
            return outdated.ToList();
        }

        // 小清单串行即可；清单较大时并行化哈希校验。
        var cores = Environment.ProcessorCount;
        // Under 32 entries the check runs serially; otherwise parallelism is a quarter of the
        // cores with a minimum of 2, so 16 cores give 4 and 4 cores give 2.
        var dop = total < 32
            ? 1
            : Math.Max(2, cores / 4);
        long done = 0;
        var reportGate = new object();
        long lastReported = 0;
        long lastTicks = Environment.TickCount64;
        Parallel.ForEach(remote.Files, new ParallelOptions { MaxDegreeOfParallelism = dop }, e =>
        {
            var rel = Normalize(e.Path);
            var local = ResolveLocalPath(targetDir, rel);
            ManifestEntry? localEntry = null;
            // localIndex is null when there is no saved manifest or it cannot be read, and
            // localEntry then stays null, which disables the hash-skip shortcut.
            localIndex?.TryGetValue(rel, out localEntry);
            // An entry whose path escapes targetDir is marked outdated here and then fails as an
            // error in DownloadEntryAsync.
            if (local is null || !IsUpToDate(local, e, localEntry, isPatch))
            {
                outdated.Add(e);
            }
            var n = Interlocked.Increment(ref done);
            if (progress is not null && total > 0)
            {
                lock (reportGate)
                {
                    var now = Environment.TickCount64;
                    // 节流：每 16 个文件或 100ms 上报一次，避免 UI 线程被打爆。
                    if (n >= total || n - lastReported >= 16 || now - lastTicks >= 100)
                    {
                        lastReported = n;
                        lastTicks = now;
                        progress.Report(new UpdateProgress
                        {
                            Stage = "check",
                            Percent = Math.Min(99.9, n * 100.0 / total),
                            Text = $"{(isPatch ? "校验补丁资源" : "校验游戏文件")} {n}/{total}"
                        });
                    }
                }
            }
        });
        return outdated.ToList();
    }

    /// <summary>
    /// Returns null when the file is missing or any read or parse step fails, so every entry that
    /// has an MD5 is hashed again.
    /// </summary>
    private static Dictionary<string, ManifestEntry>? TryLoadLocalManifestIndex(string targetDir, bool isPatch)
    {
        try
        {
            if (isPatch)
            {
                var dbPath = Path.Combine(targetDir, "Manifest.db");
                if (!File.Exists(dbPath)) return null;
                var local = ConfigService.ParseXAssetManifestDb(File.ReadAllText(dbPath), "");
                return ToIndex(local);
            }
            var path = Path.Combine(targetDir, "Manifest.json");
            if (!File.Exists(path)) return null;
            var m = JsonSerializer.Deserialize<FileManifest>(File.ReadAllBytes(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return m is null ? null : ToIndex(m);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Paths are normalized and compared case-insensitively, and a later duplicate overwrites an
    /// earlier one. Entries with an empty path are skipped.
    /// </summary>
    private static Dictionary<string, ManifestEntry> ToIndex(FileManifest manifest)
    {
        var dict = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in manifest.Files)
        {
            var p = Normalize(e.Path);
            if (p.Length > 0)
            {
                dict[p] = e;
            }
        }
        return dict;
    }

    /// <summary>
    /// The checks run from cheapest to dearest: existence, then length when a size is known, then
    /// the saved manifest's MD5 and size, and only then a full hash.
    /// </summary>
    private static bool IsUpToDate(string localPath, ManifestEntry entry, ManifestEntry? localManifestEntry, bool isPatch)
    {
        if (!File.Exists(localPath))
        {
            return false;
        }
        var info = new FileInfo(localPath);
        if (entry.Size > 0 && info.Length != entry.Size)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(entry.Md5))
        {
            // A positive size that did not match already returned false above, so any existing
            // file passes when the entry has no MD5.
            return entry.Size <= 0 || info.Length == entry.Size;
        }
        // 本地 Manifest.json / Manifest.db 里有同路径 entry 且 md5+size 与远端一致时，
        // 不需要再算一次哈希，直接判为最新。
        if (localManifestEntry is not null
            && localManifestEntry.Size == entry.Size
            && !string.IsNullOrWhiteSpace(localManifestEntry.Md5)
            && localManifestEntry.Md5.Equals(entry.Md5, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A hash failure, such as a locked file, counts as outdated, so the file is downloaded
        // again.
        try
        {
            var md5 = isPatch
                ? ConfigService.ComputeXAssetFileMd5(localPath)
                : ConfigService.ComputeMd5(localPath);
            return md5.Equals(entry.Md5, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Makes up to _retryCount + 1 attempts. Each attempt tracks the bytes it reported, so that a
    /// failed attempt can subtract them and the shared total is not counted twice. A non-retryable
    /// error, or any error on the last attempt, passes its exception filter as false and
    /// propagates.
    /// </summary>
    private async Task DownloadFileAsync(
        string url,
        string localPath,
        ManifestEntry entry,
        bool isPatch,
        Action<long> onBytes,
        CancellationToken ct)
    {
        for (var attempt = 0; attempt <= _retryCount; attempt++)
        {
            var reported = 0L;
            Action<long> inc = n =>
            {
                reported += n;
                onBytes(n);
            };
            try
            {
                // Retries pass forceRestart, which discards the partial temp file, so a retry
                // never resumes onto bytes from a failed attempt.
                await DownloadOnceAsync(url, localPath, entry, isPatch, inc, forceRestart: attempt > 0, ct)
                    .ConfigureAwait(false);
                return;
            }
            catch (Md5MismatchException) when (attempt < _retryCount)
            {
                _log?.Warn($"md5 mismatch, retry {attempt + 1}/{_retryCount}: {url}");
                // For example, an attempt that reported 40 MB before its hash check failed calls
                // onBytes with minus 40 MB, so the overall percentage drops back.
                if (reported != 0)
                {
                    onBytes(-reported);
                    reported = 0;
                }
            }
            catch (Exception ex) when (attempt < _retryCount && IsTransient(ex))
            {
                _log?.Warn($"download transient error, retry {attempt + 1}/{_retryCount}: {ex.Message}");
                if (reported != 0)
                {
                    onBytes(-reported);
                    reported = 0;
                }
                // The backoff grows linearly: with 1000 ms the waits are 1000, 2000 and 3000 ms. A
                // hash mismatch retries without any wait.
                await Task.Delay(_retryBackoffMs * (attempt + 1), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Downloads into localPath + ".download" and resumes from that file's length with a Range
    /// request. A temp file longer than the expected size is discarded, and one of exactly the
    /// expected size is verified without any request.
    /// </summary>
    private async Task DownloadOnceAsync(
        string url,
        string localPath,
        ManifestEntry entry,
        bool isPatch,
        Action<long> onBytes,
        bool forceRestart,
        CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var tempPath = localPath + ".download";
        // 断点续传：已有 .download 时，发 Range 从断点继续
        var existing = 0L;
        if (forceRestart && File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }
        else if (File.Exists(tempPath))
        {
            existing = new FileInfo(tempPath).Length;
            if (entry.Size > 0 && existing > entry.Size)
            {
                File.Delete(tempPath);
                existing = 0;
            }
            else if (entry.Size > 0 && existing == entry.Size)
            {
                // The existing bytes are reported before verification; if FinalizeTemp then
                // throws, DownloadFileAsync subtracts them because they passed through its
                // counting callback.
                onBytes(existing);
                FinalizeTemp(tempPath, localPath, entry, isPatch);
                return;
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered in memory.
        using var resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // The server rejected the resume point, so the temp file is deleted and an IOException is
        // thrown; IsTransient treats it as retryable, and the retry starts from zero.
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existing > 0)
        {
            File.Delete(tempPath);
            throw new IOException("Range not satisfiable, will restart");
        }

        FileMode mode;
        // The resumed bytes count toward progress only when the server really sends a partial
        // response. A 200 reply to a range request carries the whole file, so the temp file is
        // rewritten from scratch.
        if (resp.StatusCode == HttpStatusCode.PartialContent && existing > 0)
        {
            mode = FileMode.Append;
            onBytes(existing);
        }
        else
        {
            resp.EnsureSuccessStatusCode();
            if (existing > 0)
            {
                File.Delete(tempPath);
            }
            mode = FileMode.Create;
        }

        await using (var remote = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var local = new FileStream(tempPath, mode, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)
                              .ConfigureAwait(false)) > 0)
            {
                await local.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                onBytes(read);
            }
        }

        // The streams are disposed by this point, so the hash and the move see a closed, complete
        // file.
        FinalizeTemp(tempPath, localPath, entry, isPatch);
    }

    /// <summary>
    /// With an MD5, the hash decides; otherwise a known size is compared; with neither, the file is
    /// accepted. A bad temp file is deleted so no later attempt resumes it. A size mismatch throws
    /// InvalidOperationException, which IsTransient rejects, so it is not retried.
    /// </summary>
    private static void FinalizeTemp(string tempPath, string localPath, ManifestEntry entry, bool isPatch)
    {
        if (!string.IsNullOrWhiteSpace(entry.Md5))
        {
            var md5 = isPatch
                ? ConfigService.ComputeXAssetFileMd5(tempPath)
                : ConfigService.ComputeMd5(tempPath);
            if (!md5.Equals(entry.Md5, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tempPath); } catch { }
                throw new Md5MismatchException();
            }
        }
        else if (entry.Size > 0)
        {
            var len = new FileInfo(tempPath).Length;
            if (len != entry.Size)
            {
                try { File.Delete(tempPath); } catch { }
                throw new InvalidOperationException("大小不匹配");
            }
        }

        // The old file is deleted before the move, so the target path is briefly absent.
        if (File.Exists(localPath))
        {
            File.Delete(localPath);
        }
        File.Move(tempPath, localPath);
    }

    /// <summary>
    /// Matches by message text: a fixed failure phrase, "MD5 mismatch" in any case, or "MD5"
    /// together with a second fixed phrase.
    /// </summary>
    private static bool IsMd5Mismatch(Exception ex)
    {
        var msg = ex.Message;
        return msg.Contains("校验失败", StringComparison.Ordinal)
            || msg.Contains("MD5 mismatch", StringComparison.OrdinalIgnoreCase)
            || (msg.Contains("MD5", StringComparison.OrdinalIgnoreCase)
                && msg.Contains("不匹配", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// I/O and timeout errors count as retryable. HTTP errors with a status retry only for 5xx, 408
    /// and 429, so 503 retries and 404 does not; HTTP errors without a status, such as connection
    /// failures, retry. Other exceptions are judged by their inner exception, recursively.
    /// </summary>
    private static bool IsTransient(Exception ex)
    {
        if (ex is IOException || ex is TimeoutException)
        {
            return true;
        }
        if (ex is HttpRequestException httpEx)
        {
            if (httpEx.StatusCode.HasValue)
            {
                var code = (int)httpEx.StatusCode.Value;
                return code >= 500 || code == 408 || code == 429;
            }
        }
        if (ex is HttpRequestException)
        {
            return true;
        }
        return ex.InnerException is not null && IsTransient(ex.InnerException);
    }

    private static string BuildDownloadUrl(string baseUrl, string relative, ManifestEntry entry, bool isPatch)
    {
        // For example, patch entry "a/b.bin" with MD5 "ABC" becomes "base/a/b.bin@abc"; a path
        // that already contains '@' is left unchanged.
        if (isPatch && !string.IsNullOrWhiteSpace(entry.Md5) && !relative.Contains('@'))
        {
            return $"{baseUrl}/{relative}@{entry.Md5.Trim().ToLowerInvariant()}";
        }

        return baseUrl + "/" + relative;
    }

    /// <summary>
    /// "\data\x.pak" becomes "data/x.pak". Case is kept, and callers compare paths with
    /// OrdinalIgnoreCase.
    /// </summary>
    private static string Normalize(string path)
    {
        return path.Replace('\\', '/').TrimStart('/');
    }

    private static string? ResolveLocalPath(string targetDir, string relative)
    {
        try
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(targetDir) ? "." : targetDir);
            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            // The trailing separator stops "/game2/x" from matching root "/game". A relative path
            // of "" or ".." resolves to the root itself or above it and yields null.
            return full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Also normalizes separators, so "mods\" and "/mods" both become "mods/".
    /// </summary>
    private static string NormalizePreservePrefix(string path)
    {
        var p = Normalize(path);
        return p.EndsWith('/') ? p : p + "/";
    }

    private static bool IsPreserved(string relativePath, IReadOnlyList<string> prefixes)
    {
        foreach (var p in prefixes)
        {
            if (relativePath.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Written indented; TryLoadLocalManifestIndex reads it back with case-insensitive property
    /// names.
    /// </summary>
    private static string JsonSerialize(FileManifest m) =>
        JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Writes one "path|md5|size" line per entry with the MD5 trimmed and lowercased, skipping
    /// empty paths. TryLoadLocalManifestIndex reads this back through
    /// ConfigService.ParseXAssetManifestDb.
    /// </summary>
    private static string FormatXAssetManifestDb(FileManifest m)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var e in m.Files)
        {
            var path = Normalize(e.Path);
            if (path.Length == 0) continue;
            sb.Append(path).Append('|')
              .Append(e.Md5.Trim().ToLowerInvariant()).Append('|')
              .Append(e.Size).Append('\n');
        }
        return sb.ToString();
    }
}
