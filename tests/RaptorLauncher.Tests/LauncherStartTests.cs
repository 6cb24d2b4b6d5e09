/*
 * Start-up tests: moving an old install into the Game folders only once, and refusing a second
 * copy of the launcher while passing its arguments to the first. Parallel runs are disabled for
 * the whole assembly because TestHome changes process-wide environment variables.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaptorLauncher.Tests;

public sealed class LauncherStartTests
{
    [Fact]
    public async Task Migration_moves_an_old_install_into_Game_and_runs_once()
    {
        using var home = new TestHome();
        // The old layout has <AppName>.exe next to <AppName>_Data at the home root.
        var oldData = Path.Combine(home.Root, TestHome.AppName + "_Data");
        Directory.CreateDirectory(Path.Combine(oldData, "Local", "Assets"));
        File.WriteAllText(Path.Combine(home.Root, TestHome.AppName + ".exe"), "exe");
        File.WriteAllText(Path.Combine(oldData, "Local", "Assets", "a.bin"), "asset");
        File.WriteAllText(Path.Combine(oldData, "globalgamemanagers"), "data");

        using var host = new AppHost();
        host.EnsureStarted();
        var first = await host.Migrator.MigrateAsync();

        Assert.True(first.Migrated, first.Message);
        Assert.Equal("exe", File.ReadAllText(Path.Combine(host.Paths.GameDir, TestHome.AppName + ".exe")));
        Assert.Equal("asset", File.ReadAllText(Path.Combine(host.Paths.GameAssetsDir, "a.bin")));
        Assert.True(File.Exists(Path.Combine(host.Paths.GameDataDir, "globalgamemanagers")));
        Assert.False(Directory.Exists(oldData));
        // This marker file is what makes the next MigrateAsync call report Skipped instead of
        // moving anything.
        Assert.True(File.Exists(host.Migrator.MarkerFile));

        var second = await host.Migrator.MigrateAsync();
        Assert.True(second.Skipped);
        Assert.False(second.Migrated);
    }

    [Fact]
    public async Task A_second_copy_is_refused_and_hands_its_arguments_to_the_first()
    {
        // A random suffix keeps the mutex and server name apart from any other run.
        var appName = "Test-" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(SingleInstance.TryAcquire(appName, out var mutex));
        // Disposing the mutex at the end of the test releases the lock.
        using var _ = mutex;
        // Fails while the first mutex is still held.
        Assert.False(SingleInstance.TryAcquire(appName, out var second));

        var received = new TaskCompletionSource<string[]>();
        using var cts = new CancellationTokenSource();
        // The server must listen before NotifyRunningInstance sends. TrySetResult tolerates a
        // repeated delivery.
        SingleInstance.StartServer(appName, args => received.TrySetResult(args), cts.Token);
        SingleInstance.NotifyRunningInstance(appName, ["--from-second", "copy"]);

        var args = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["--from-second", "copy"], args);
        // Cancelling the token stops the server loop started above.
        cts.Cancel();
    }
}
