/*
 * Builds a full launcher fixture. It copies the sample data into a fresh TestHome and starts a
 * StandInServer on that copy. It writes the launcher config and points the launcher at the server
 * through three environment variables. Then it creates the AppHost and an AuthWebBridge, whose
 * outgoing messages are serialized and collected. Tests drive the page commands with Send and read
 * replies with Messages or Last. Home is created by its property initializer before the
 * constructor body runs, so DataDir can sit under it, and the config and variables are in place
 * before AppHost is created.
 */
extern alias StandIn;

using System.Text.Json;
using StandIn::LauncherServer;

namespace RaptorLauncher.Tests;

/// <summary>
/// The launcher as the program joins it (AppHost + AuthWebBridge), pointed by the three settings
/// at a stand-in server that serves a copy of its sample data. Emitted messages go through
/// System.Text.Json as MainWindow sends them, and are kept for the test.
/// </summary>
public sealed class LauncherHarness : IDisposable
{
    public const string GameStorage = "Builds/Game/Bot/1.0.0/Default/Raptor-Default-Prod";
    /// <summary>
    /// Written by the bridge callback and read by the test, so every access locks this list.
    /// </summary>
    private readonly List<JsonElement> _messages = new();

    public LauncherHarness()
    {
        DataDir = Path.Combine(Home.Dir, "stand-in");
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "data"), DataDir);
        Server = new StandInServer(DataDir);
        Server.Start();
        // Starts with launcher version "1.0" and an empty launcher URL. Tests may call WriteConfig
        // again to change what the launcher part of the config says.
        WriteConfig("1.0", "");
        Environment.SetEnvironmentVariable("RAPTOR_CGI_URL", Server.BaseUrl + "cgi");
        Environment.SetEnvironmentVariable("RAPTOR_STORAGE_PUBLIC", Server.BaseUrl + "storage");
        // The home API takes BaseUrl without its trailing slash, while the other two append a path
        // straight onto BaseUrl.
        Environment.SetEnvironmentVariable("RAPTOR_HOME_API", Server.BaseUrl.TrimEnd('/'));
        Host = new AppHost();
        Host.EnsureStarted();
        Bridge = new AuthWebBridge(Host, m =>
        {
            // Serializing each message to a JsonElement keeps it the way it is sent, so Messages
            // can later filter on its "type" property.
            var json = JsonSerializer.SerializeToElement(m);
            lock (_messages) _messages.Add(json);
        });
    }

    public TestHome Home { get; } = new();
    public string DataDir { get; }
    public StandInServer Server { get; }
    public AppHost Host { get; }
    public AuthWebBridge Bridge { get; }

    /// <summary>
    /// Maps a storage-relative path into the served copy; for example, Storage("a/b") gives
    /// DataDir/storage/a/b.
    /// </summary>
    public string Storage(string relative) => Path.Combine(DataDir, "storage", relative);

    /// <summary>
    /// Rewrites the launcher config in served storage. Game always points at GameStorage with
    /// version 1.0.0 and Force false, and only the Launcher part varies.
    /// </summary>
    public void WriteConfig(string launcherVersion, string launcherUrl) =>
        File.WriteAllText(Storage("Builds/Launcher/Bot/Default/config.json"), JsonSerializer.Serialize(new
        {
            Game = new { Version = "1.0.0", Force = false, Url = Server.BaseUrl + "storage/" + GameStorage },
            Launcher = new { Version = launcherVersion, Url = launcherUrl }
        }));

    /// <summary>
    /// Null fields become an empty object, so commands without arguments still send a JSON object.
    /// </summary>
    public Task Send(string command, object? fields = null) =>
        Bridge.HandleAsync(command, JsonSerializer.SerializeToElement(fields ?? new { }));

    public JsonElement[] Messages(string type)
    {
        // Keeps arrival order. A message without a "type" property makes GetProperty throw
        // KeyNotFoundException.
        lock (_messages) return _messages.Where(m => m.GetProperty("type").GetString() == type).ToArray();
    }

    /// <summary>
    /// Enumerable.Last throws InvalidOperationException when no message of that type has arrived
    /// yet.
    /// </summary>
    public JsonElement Last(string type) => Messages(type).Last();

    public void ClearMessages()
    {
        lock (_messages) _messages.Clear();
    }

    /// <summary>Registers through the page's commands; verified also passes real-name and phone checks.</summary>
    public async Task SignUpAsync(string phone, string password = "pass1234", bool verified = false, string wxToken = "")
    {
        // register needs the code the server issued for this phone, read back with LastSmsCode, so
        // sendSms must run first. The display name is built from the phone's last four digits.
        await Send("sendSms", new { sendMsgType = 1, phone, password, name = "玩家" + phone[^4..] });
        await Send("register", new
        {
            account = phone, password, confirmPassword = password, name = "玩家" + phone[^4..],
            verifyCode = Server.LastSmsCode(phone), wxToken
        });
        if (!verified) return;
        await Send("submitRealName", new { realName = "张三", realIdCard = "110101199001011234" });
        // Phone verification reads the newest code again, which is the one this second SMS
        // produced.
        await Send("sendPhoneVerifySms");
        await Send("submitPhoneVerify", new { verifyCode = Server.LastSmsCode(phone) });
    }

    public static async Task Eventually(Func<bool> condition)
    {
        // Polls up to 100 times at 100 ms, roughly ten seconds. It then checks once more, so a
        // condition that never held fails the test.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    public void Dispose()
    {
        // The bridge's wx poll is stopped before the server and host go away, and the home folder
        // is deleted last.
        Bridge.StopWxPoll();
        Server.Dispose();
        Host.Dispose();
        Home.Dispose();
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            // Keeps the relative layout. File.Copy without overwrite throws if the destination
            // file exists, which a fresh home folder rules out.
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
    }
}
