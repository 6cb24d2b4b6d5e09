/*
 * Rule tests for single launcher decisions: how exceptions become player messages, version
 * comparison and URL building from the remote config, what CheckAsync reports as outdated, when
 * migration skips or fails, and when a game launch is refused. Some use a bare TestHome with an
 * AppHost, and others the full LauncherHarness with its server.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using RaptorLauncher.Models;
using RaptorLauncher.Services;

namespace RaptorLauncher.Tests;

public sealed class RuleTests
{
    [Fact]
    public void Exceptions_are_shown_to_the_player_without_transport_details()
    {
        // Messages of session-invalidated errors pass through, and cancellation maps to a fixed
        // text. An inner HttpRequestException, a CGI failure text, or an exception type outside
        // the catalog becomes ServerAbnormalMessage, while any other InvalidOperationException
        // message is shown as is.
        Assert.Equal("会话已失效", AuthErrorCatalog.FormatException(new CgiSessionInvalidatedException("会话已失效")));
        Assert.Equal("操作已取消", AuthErrorCatalog.FormatException(new TaskCanceledException()));
        Assert.Equal(AuthErrorCatalog.ServerAbnormalMessage,
            AuthErrorCatalog.FormatException(new InvalidOperationException("http://gw 拒绝", new HttpRequestException("refused"))));
        Assert.Equal(AuthErrorCatalog.ServerAbnormalMessage, AuthErrorCatalog.FormatException(new InvalidOperationException("CGI 请求失败 500")));
        Assert.Equal("游戏尚未下载或缺失", AuthErrorCatalog.FormatException(new InvalidOperationException("游戏尚未下载或缺失")));
        Assert.Equal(AuthErrorCatalog.ServerAbnormalMessage, AuthErrorCatalog.FormatException(new FormatException("内部细节")));
    }

    /// <summary>
    /// The cast throws if the JSON text is not an object.
    /// </summary>
    private static RemoteLauncherConfig Remote(string json) => new((JsonObject)JsonNode.Parse(json)!);

    [Fact]
    public void Versions_compare_by_parts_and_urls_follow_the_mode_and_templates()
    {
        Assert.Equal(0, UpdateOrchestrator.CompareVersions("1.2", "1.2.0.0"));
        Assert.True(UpdateOrchestrator.CompareVersions("1.10", "1.9") > 0);
        Assert.Equal(0, UpdateOrchestrator.CompareVersions("最新版", ""));

        using var home = new TestHome();
        using var host = new AppHost();
        // A whitespace-only game URL is rejected, not used.
        Assert.Throws<InvalidOperationException>(() => host.Update.BuildGameBaseUrl(Remote("""{"Game":{"Url":" "}}"""), "1.0.0"));
        var patch = Remote("""{"Patch":{"Host":"http://cdn/","RemoteUri":"Builds/Patch/${Author}/{GameVersion}/${Environment.Platform}/Assets/"}}""");
        Assert.Equal("http://cdn/Builds/Patch/Bot/2.0.0/Windows/Assets", host.Update.BuildPatchBaseUrl(patch, "2.0.0"));
    }

    [Fact]
    public async Task Check_decides_on_force_version_missing_exe_and_outdated_files()
    {
        using var h = new LauncherHarness();
        var update = h.Host.Update;
        // Force is inserted as raw JSON, so both the boolean false and the string "true" are
        // tried.
        RemoteLauncherConfig Config(string force) => Remote(
            $$$"""{"Game":{"Version":"1.0.0","Force":{{{force}}},"Url":"{{{h.Server.BaseUrl}}}storage/{{{LauncherHarness.GameStorage}}}"}}""");

        // A fresh home has nothing installed, so both game and patch are outdated. After
        // UpdateAsync, the same config reports nothing to do.
        var fresh = await update.CheckAsync(Config("false"), null);
        Assert.True(fresh.NeedsGameUpdate && fresh.NeedsPatchUpdate);
        await update.UpdateAsync(fresh, null);
        var current = await update.CheckAsync(Config("false"), null);
        Assert.False(current.NeedsGameUpdate || current.NeedsPatchUpdate || current.NeedsLauncherUpdate);

        // A forced config asks for a game update even though the install is current.
        Assert.True((await update.CheckAsync(Config("\"true\""), null)).NeedsGameUpdate);

        // Changing one bundle's content and size makes only the patch outdated.
        File.WriteAllText(Path.Combine(h.Host.Paths.GameAssetsDir, "dinosaurs.bundle"), "a longer damaged bundle");
        var patchOnly = await update.CheckAsync(Config("false"), null);
        Assert.True(patchOnly.NeedsPatchUpdate && !patchOnly.NeedsGameUpdate);

        // With the game exe gone, a full game update is needed again.
        File.Delete(h.Host.GameExePath);
        Assert.True((await update.CheckAsync(Config("false"), null)).NeedsGameUpdate);
    }

    private static void WriteOldInstall(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, TestHome.AppName + "_Data", "Local", "Assets"));
        File.WriteAllText(Path.Combine(root, TestHome.AppName + ".exe"), "exe");
        File.WriteAllText(Path.Combine(root, TestHome.AppName + "_Data", "level0"), "data");
    }

    [Fact]
    public async Task Migration_skips_and_marks_a_populated_destination_and_a_missing_install()
    {
        // Game assets already present: migration skips, still writes the marker, and leaves the
        // old exe where it was.
        using (var home = new TestHome())
        using (var host = new AppHost())
        {
            WriteOldInstall(home.Root);
            Directory.CreateDirectory(host.Paths.GameAssetsDir);
            File.WriteAllText(Path.Combine(host.Paths.GameAssetsDir, "a.bundle"), "a");
            var result = await host.Migrator.MigrateAsync();
            Assert.True(result.Skipped && !result.Migrated);
            Assert.True(File.Exists(host.Migrator.MarkerFile));
            Assert.True(File.Exists(Path.Combine(home.Root, TestHome.AppName + ".exe")));
        }
        // No old install at all: migration skips with a message saying so and writes the marker
        // too.
        using (var home = new TestHome())
        using (var host = new AppHost())
        {
            var result = await host.Migrator.MigrateAsync();
            Assert.True(result.Skipped);
            Assert.Contains("未发现旧安装", result.Message);
            Assert.True(File.Exists(host.Migrator.MarkerFile));
        }
    }

    [Fact]
    public async Task A_failed_migration_writes_no_marker()
    {
        using var home = new TestHome();
        using var host = new AppHost();
        WriteOldInstall(home.Root);
        host.Paths.EnsureDirectories();
        // A file sitting at GameDataDir's path makes the data move fail. The result is attempted
        // but neither migrated nor skipped, and without a marker a later call is not skipped by
        // one.
        File.WriteAllText(host.Paths.GameDataDir, "a file where the data folder must go");

        var result = await host.Migrator.MigrateAsync();

        Assert.True(result.Attempted && !result.Migrated && !result.Skipped);
        Assert.False(File.Exists(host.Migrator.MarkerFile));
    }

    [Fact]
    public async Task Launch_is_refused_locally_until_phone_and_real_name_are_verified()
    {
        using var h = new LauncherHarness();
        // Right after sign-up neither check is done, so launch preparation returns null.
        await h.SignUpAsync("13800003333");
        var token = h.Host.Store.Current!.Token;
        Assert.Null(await h.Host.Auth.PrepareSessionForGameLaunchAsync());

        // Real name alone is not enough, and the token is left unchanged.
        await h.Send("submitRealName", new { realName = "张三", realIdCard = "110101199001011234" });
        Assert.Null(await h.Host.Auth.PrepareSessionForGameLaunchAsync());
        Assert.Equal(token, h.Host.Store.Current!.Token);

        // ISVerify 1 with NeedNppa -1 is still refused, again without replacing the token.
        h.Host.Store.Current!.ISVerify = 1;
        h.Host.Store.Current!.NeedNppa = -1;
        Assert.Null(await h.Host.Auth.PrepareSessionForGameLaunchAsync());
        Assert.Equal(token, h.Host.Store.Current!.Token);

        // With NeedNppa 0 the launch is allowed, and preparing it issues a new token.
        h.Host.Store.Current!.NeedNppa = 0;
        Assert.NotNull(await h.Host.Auth.PrepareSessionForGameLaunchAsync());
        Assert.NotEqual(token, h.Host.Store.Current!.Token);
    }
}
