/*
 * Tests ManifestSyncService against files served by a StandInServer from the test home. The cases
 * cover skipping up-to-date files, clean-up of unlisted files, refusing paths outside the target,
 * MD5 retries, resumed downloads, and writing the patch list. Each test lists entries with Serve,
 * seeds the target with Put, runs a sync or count, then inspects files and launcher.log. The
 * logger is switched on globally in the constructor and off in Dispose, because several assertions
 * read the log.
 */
extern alias StandIn;

using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using StandIn::LauncherServer;
using RaptorLauncher.Models;
using RaptorLauncher.Services;

namespace RaptorLauncher.Tests;

/// <summary>ManifestSyncService against the stand-in storage; requests are seen in LoggingHttpHandler's log.</summary>
public sealed class SyncRuleTests : IDisposable
{
    private readonly TestHome _home = new();
    private readonly StandInServer _server;
    private readonly HttpClient _http;
    private readonly ManifestSyncService _sync;

    public SyncRuleTests()
    {
        // The server serves the home folder, so storage/pkg files written by Serve are reachable
        // under BaseUrl.
        _server = new StandInServer(_home.Dir);
        _server.Start();
        var log = new FileLogger(_home.Dir);
        FileLogger.Enabled = true;
        _http = new HttpClient(new LoggingHttpHandler(new HttpClientHandler(), log));
        // retryCount 2 with zero backoff produces the "retry 1/2" and "retry 2/2" log lines
        // without waiting.
        _sync = new ManifestSyncService(_http, 4, retryCount: 2, retryBackoffMs: 0, log);
    }

    private string Target => Path.Combine(_home.Dir, "target");
    private string BaseUrl => _server.BaseUrl + "storage/pkg";
    private string Log => File.ReadAllText(Path.Combine(_home.Dir, "Logs", "launcher.log"));
    private string Local(string name) => Path.Combine(Target, name);

    /// <summary>
    /// Convert.ToHexString yields uppercase hex.
    /// </summary>
    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Puts a file into storage and returns its list entry, with the MD5 of md5Of when given.</summary>
    private ManifestEntry Serve(string path, string content, string? md5Of = null)
    {
        var file = Path.Combine(_home.Dir, "storage", "pkg", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        // With md5Of, the listed MD5 and Size describe md5Of, not the served content. For example,
        // Serve("bad.bin", "real", md5Of: "fake") lists a hash the download never matches.
        return new ManifestEntry { Path = path, Md5 = Md5(md5Of ?? content), Size = Encoding.UTF8.GetByteCount(md5Of ?? content) };
    }

    private void Put(string name, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Local(name))!);
        File.WriteAllText(Local(name), content);
    }

    public void Dispose()
    {
        FileLogger.Enabled = false;
        _http.Dispose();
        _server.Dispose();
        _home.Dispose();
    }

    [Fact]
    public async Task An_up_to_date_file_is_trusted_from_the_local_list_or_hashed_and_not_fetched_again()
    {
        var remote = new FileManifest { Files = [Serve("a.bin", "abcd")] };
        Put("a.bin", "wxyz");
        // There is no local list and the content differs, so hashing counts one outdated file.
        Assert.Equal(1, _sync.CountOutdatedFiles(Target, remote, isPatch: false));

        // A local Manifest.json equal to the remote list makes the file trusted without hashing.
        // The count drops to 0 and the sync keeps "wxyz".
        Put("Manifest.json", JsonSerializer.Serialize(remote));
        Assert.Equal(0, _sync.CountOutdatedFiles(Target, remote, isPatch: false));
        await _sync.SyncAsync(BaseUrl, Target, remote, null, isPatch: false, CancellationToken.None);
        Assert.Equal("wxyz", File.ReadAllText(Local("a.bin")));

        // Without the list, matching content is hashed and found current.
        File.Delete(Local("Manifest.json"));
        Put("a.bin", "abcd");
        Assert.Equal(0, _sync.CountOutdatedFiles(Target, remote, isPatch: false));
    }

    [Fact]
    public async Task Clean_up_deletes_unlisted_files_and_meta_but_keeps_bookkeeping_and_preserved_prefixes()
    {
        var keep = Serve("keep.bin", "k");
        var meta = Serve("listed.raptor-meta", "m");
        // Seeds listed files, unlisted files, bookkeeping files, a partial .download, and a file
        // under Save.
        foreach (var (name, text) in new[] { ("keep.bin", "k"), ("listed.raptor-meta", "m"), ("extra.bin", "x"), ("SaveData.bin", "x"),
                     ("Manifest.json", "{}"), ("Manifest.db", ""), ("version", "1"), ("big.bin.download", "x"), ("Save/slot1", "s") })
            Put(name, text);

        await _sync.SyncAsync(BaseUrl, Target, new FileManifest { Files = [keep, meta] }, null, isPatch: false,
            CancellationToken.None, preserveRelativePrefixes: ["Save"]);

        var left = Directory.EnumerateFiles(Target, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(Target, p).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();
        // extra.bin and SaveData.bin are deleted, and so is listed.raptor-meta even though it is
        // listed. Keeping Save/slot1 but not SaveData.bin shows the prefix "Save" matches a
        // folder, not a name start.
        Assert.Equal(["Manifest.db", "Manifest.json", "Save/slot1", "big.bin.download", "keep.bin", "version"], left);
    }

    [Fact]
    public async Task A_path_leaving_the_folder_fails_the_sync_while_the_others_download_and_no_list_is_written()
    {
        var good = Serve("good.bin", "good");
        // Reuses the good entry's MD5 and size, so only the path is wrong.
        var evil = new ManifestEntry { Path = "../evil.bin", Md5 = good.Md5, Size = good.Size };

        var ex = await Assert.ThrowsAsync<AggregateException>(() =>
            _sync.SyncAsync(BaseUrl, Target, new FileManifest { Files = [good, evil] }, null, isPatch: false, CancellationToken.None));

        // Only the bad entry fails, inside one AggregateException. The good file still lands,
        // nothing is written above Target, and no Manifest.json is written after a failed sync.
        Assert.IsType<InvalidOperationException>(Assert.Single(ex.InnerExceptions));
        Assert.Equal("good", File.ReadAllText(Local("good.bin")));
        Assert.False(File.Exists(Path.Combine(_home.Dir, "evil.bin")));
        Assert.False(File.Exists(Local("Manifest.json")));
    }

    [Fact]
    public async Task An_md5_mismatch_is_retried_then_fails()
    {
        var bad = Serve("bad.bin", "real", md5Of: "fake");

        await Assert.ThrowsAsync<AggregateException>(() =>
            _sync.SyncAsync(BaseUrl, Target, new FileManifest { Files = [bad] }, null, isPatch: false, CancellationToken.None));

        // Two retries are logged before failing. No file, not even a .download, is left at the top
        // of Target.
        Assert.Contains("md5 mismatch, retry 1/2", Log);
        Assert.Contains("md5 mismatch, retry 2/2", Log);
        Assert.Empty(Directory.EnumerateFiles(Target));
    }

    [Fact]
    public async Task A_partial_download_resumes_with_a_range_request()
    {
        // Only appending the served tail to the partial file gives the listed MD5.
        var entry = Serve("r.bin", "0123456789", md5Of: "ABCDE56789");
        // Five bytes are already on disk, so only the served tail from offset 5 is appended,
        // giving ABCDE56789.
        Put("r.bin.download", "ABCDE");

        await _sync.SyncAsync(BaseUrl, Target, new FileManifest { Files = [entry] }, null, isPatch: false, CancellationToken.None);

        Assert.Equal("ABCDE56789", File.ReadAllText(Local("r.bin")));
    }

    [Fact]
    public async Task Patch_urls_carry_the_md5_and_the_patch_list_is_written_after_success()
    {
        var entry = Serve("ui/p.bin", "patch");
        // A lowercase MD5 shows the patch URL and Manifest.db use the entry's value as given.
        entry.Md5 = entry.Md5.ToLowerInvariant();

        await _sync.SyncAsync(BaseUrl, Target, new FileManifest { Files = [entry] }, null, isPatch: true, CancellationToken.None);

        // Patch URLs append "@" and the MD5 to the file path; the trailing space ends the URL in
        // the log line.
        Assert.Contains($"storage/pkg/ui/p.bin@{entry.Md5} ", Log);
        // Manifest.db holds one line per file as path|md5|size, here size 5 for "patch".
        Assert.Equal($"ui/p.bin|{entry.Md5}|5\n", File.ReadAllText(Local("Manifest.db")));
    }
}
