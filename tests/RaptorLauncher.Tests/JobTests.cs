/*
 * Runs the launcher's page commands end to end. Each test builds a LauncherHarness, sends commands
 * by name with anonymous-object payloads, then checks the newest message of a given type that the
 * launcher posted back, or files and the server's records. The server keeps accounts and SMS codes
 * in memory, so a test reads the code a phone "received" through Server.LastSmsCode and passes it
 * into the next command. SignUpAsync is the shared setup that registers and signs in an account,
 * optionally verified or bound to a WeChat token. Later logins use "pass1234", the password
 * SignUpAsync registers with.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using RaptorLauncher.Services;
using static RaptorLauncher.Tests.LauncherHarness;

namespace RaptorLauncher.Tests;

/// <summary>One test per job of the launcher, each through AppHost and AuthWebBridge against the stand-in.</summary>
public sealed class JobTests
{
    private const string Phone = "13800001111";

    [Fact]
    public async Task Login_remembers_the_account_and_reports_a_wrong_password()
    {
        using var h = new LauncherHarness();
        await h.SignUpAsync(Phone);
        // Logging out first makes the logins below start from a signed-out state.
        await h.Send("logout");

        await h.Send("login", new { account = Phone, password = "wrong-pass", remember = true });
        // The server's result code for a wrong password is passed through unchanged as the
        // authError code.
        Assert.Equal(14, h.Last("authError").GetProperty("code").GetInt32());

        await h.Send("login", new { account = Phone, password = "pass1234", remember = true });
        Assert.True(h.Last("authState").GetProperty("loggedIn").GetBoolean());
        await h.Send("getSavedAccounts");
        // Only logins sent with remember set to true are expected to appear in getSavedAccounts.
        Assert.Equal(Phone, h.Last("savedAccounts").GetProperty("accounts")[0].GetProperty("account").GetString());
    }

    [Fact]
    public async Task Registration_follows_the_policy_and_the_code_the_phone_received()
    {
        using var h = new LauncherHarness();
        await h.Send("getRegisterPolicy");
        var policy = h.Last("registerPolicy");
        Assert.True(policy.GetProperty("requiresSms").GetBoolean());
        Assert.False(policy.GetProperty("requiresRegisterCode").GetBoolean());

        await h.Send("sendSms", new { sendMsgType = 1, phone = Phone, password = "pass1234", name = "新玩家" });
        Assert.Equal("验证码已发送", h.Last("toast").GetProperty("text").GetString());
        // The verify code is the one the preceding sendSms just produced for this phone.
        // Registration then signs in at once, and because a new account still needs real-name
        // checks, authRealNameRequired must appear exactly once.
        await h.Send("register", new { account = Phone, password = "pass1234", name = "新玩家", verifyCode = h.Server.LastSmsCode(Phone) });

        Assert.Single(h.Messages("authSuccess"));
        Assert.Single(h.Messages("authRealNameRequired"));
        Assert.Equal("新玩家", h.Last("authState").GetProperty("name").GetString());
    }

    [Fact]
    public async Task Password_reset_takes_the_sms_code_and_the_new_password_signs_in()
    {
        using var h = new LauncherHarness();
        await h.SignUpAsync(Phone);
        await h.Send("logout");

        await h.Send("sendSms", new { sendMsgType = 2, phone = Phone });
        // A password that differs from confirmPassword fails with code 12, and this failure does
        // not consume the SMS code.
        await h.Send("forgotPassword", new { account = Phone, verifyCode = h.Server.LastSmsCode(Phone), password = "a", confirmPassword = "b" });
        Assert.Equal(12, h.Last("authError").GetProperty("code").GetInt32());
        // This call reuses the same code and omits confirmPassword, yet still succeeds, so a
        // missing confirmation is not treated as a mismatch.
        await h.Send("forgotPassword", new { account = Phone, verifyCode = h.Server.LastSmsCode(Phone), password = "newpass99" });
        Assert.Equal("密码已重置", h.Last("toast").GetProperty("text").GetString());

        await h.Send("login", new { account = Phone, password = "newpass99" });
        Assert.True(h.Last("authState").GetProperty("loggedIn").GetBoolean());
    }

    [Theory]
    [InlineData("logout")]
    [InlineData("switchAccount")]
    public async Task Logout_and_switch_account_sign_out_and_forget_saved_accounts(string command)
    {
        using var h = new LauncherHarness();
        await h.SignUpAsync(Phone);
        await h.Send("login", new { account = Phone, password = "pass1234", remember = true });

        // Both commands must sign out, open the login panel with the command name as its reason,
        // and empty the remembered accounts.
        await h.Send(command);
        Assert.False(h.Last("authState").GetProperty("loggedIn").GetBoolean());
        Assert.Equal(command, h.Last("openLoginPanel").GetProperty("reason").GetString());
        await h.Send("getSavedAccounts");
        Assert.Equal(0, h.Last("savedAccounts").GetProperty("accounts").GetArrayLength());
    }

    [Fact]
    public async Task Real_name_and_phone_verification_clear_their_flags()
    {
        using var h = new LauncherHarness();
        await h.SignUpAsync(Phone);
        // A freshly signed-up account starts out needing phone verification.
        Assert.True(h.Last("authState").GetProperty("needPhoneVerify").GetBoolean());

        // A 17-character ID card is rejected with code 29. The 18-character one that follows is
        // accepted and clears needRealName.
        await h.Send("submitRealName", new { realName = "张三", realIdCard = "11010119900101123" });
        Assert.Equal(29, h.Last("authError").GetProperty("code").GetInt32());
        await h.Send("submitRealName", new { realName = "张三", realIdCard = "110101199001011234" });
        Assert.False(h.Last("authState").GetProperty("needRealName").GetBoolean());

        // No payload is sent; the phone number comes from the signed-in session.
        await h.Send("sendPhoneVerifySms");
        await h.Send("submitPhoneVerify", new { verifyCode = h.Server.LastSmsCode(Phone) });
        Assert.False(h.Last("authState").GetProperty("needPhoneVerify").GetBoolean());
        Assert.Equal("验证成功", h.Last("toast").GetProperty("text").GetString());
    }

    [Fact]
    public async Task WeChat_user_without_account_registers_with_the_token_then_signs_in_by_scan()
    {
        using var h = new LauncherHarness();
        using var browser = new HttpClient();
        await h.Send("wxStartSession", new { mode = "login" });
        var qr = h.Last("wxQr");
        var authUrl = qr.GetProperty("authUrl").GetString()!;
        // Fetching authUrl plays the part of the phone scanning the QR code. The user id comes
        // from the URL's "user" parameter, which has no account yet, so confirmation answers
        // wxNotRegistered with a token.
        await browser.GetStringAsync(authUrl);
        await h.Send("wxConfirmLogin", new { token = qr.GetProperty("token").GetString() });
        var notRegistered = h.Last("wxNotRegistered");

        // Signing up with that token binds the scanned WeChat user to the new account.
        await h.SignUpAsync(Phone, wxToken: notRegistered.GetProperty("token").GetString()!);
        await h.Send("logout");
        // Clearing messages here means the single authSuccess checked below can only come from the
        // second scan.
        h.ClearMessages();

        await h.Send("wxStartSession", new { mode = "login" });
        var second = h.Last("wxQr");
        // Takes everything after "&user=" (6 characters). For example,
        // ".../wx/scan?token=T&user=wxab12cd" gives "wxab12cd", the first scan's user id.
        var user = authUrl[(authUrl.IndexOf("&user=") + 6)..];
        var secondUrl = second.GetProperty("authUrl").GetString()!;
        // Keeps the second URL up to and including "&user=" and appends the first user. The second
        // scan therefore comes from the same, now bound, WeChat user, and confirmation signs in.
        await browser.GetStringAsync(secondUrl[..(secondUrl.IndexOf("&user=") + 6)] + user);
        await h.Send("wxConfirmLogin", new { token = second.GetProperty("token").GetString() });
        // The background poll ticks every 5 s; a confirmed sign-in must not be made a second time by it.
        await Task.Delay(TimeSpan.FromSeconds(6));

        // After the wait at least one background poll has run, and there must still be only one
        // authSuccess.
        Assert.Single(h.Messages("authSuccess"));
        Assert.Equal(Phone, h.Last("authState").GetProperty("account").GetString());
    }

    [Fact]
    public async Task Start_game_asks_for_login_refuses_pending_real_name_then_updates_and_launches()
    {
        using var h = new LauncherHarness();
        await h.Send("startGame");
        // Starting the game with no session opens the login panel instead, with reason
        // "notLoggedIn".
        Assert.Equal("notLoggedIn", h.Last("openLoginPanel").GetProperty("reason").GetString());

        // The game stand-in is a shell script; it keeps its run bit because storage serves the same bytes.
        var exe = h.Host.GameExePath;
        Directory.CreateDirectory(h.Host.Paths.GameDir);
        File.Copy(h.Storage(GameStorage + "/Raptor-Default-Prod.exe"), exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await h.SignUpAsync(Phone);
        await h.Send("startGame");
        // The account from SignUpAsync without verified still has real-name pending, so the launch
        // is refused with a toast.
        Assert.Equal("无法启动游戏：需先完成实名认证", h.Last("toast").GetProperty("text").GetString());

        // A second, verified account replaces the current session before the real launch.
        await h.SignUpAsync("13800002222", verified: true);
        await h.Send("selectServer", new { serverName = "一区 远古丛林" });
        // The token is saved before the launch so the test can show that startGame refreshes it
        // and passes the new one to the game.
        var tokenBefore = h.Host.Store.Current!.Token;
        await h.Send("startGame");

        Assert.True(h.Last("gameRunning").GetProperty("running").GetBoolean());
        var argsFile = Path.Combine(h.Host.Paths.GameDir, "launch-args.txt");
        // The game script writes its arguments on its own schedule, so the test polls until the
        // last argument line is present rather than only until the file exists.
        await Eventually(() => File.Exists(argsFile) && File.ReadAllText(argsFile).Contains("--last-server-name"));
        var args = File.ReadAllLines(argsFile);
        Assert.Contains("--channel=Default", args);
        Assert.Contains("--author=Bot", args);
        Assert.Contains("--access-token=" + h.Host.Store.Current!.Token, args);
        Assert.NotEqual(tokenBefore, h.Host.Store.Current!.Token);
        Assert.Contains(args, a => a.StartsWith("--launcher-profile="));
        Assert.Contains("--last-server-name=一区 远古丛林", args);
        // The version file and the data and asset files show that a game sync ran before the
        // launch.
        Assert.Equal("1.0.0", File.ReadAllText(h.Host.Paths.GameVersionFile));
        Assert.True(File.Exists(Path.Combine(h.Host.Paths.GameDataDir, "globalgamemanagers")));
        Assert.True(File.Exists(Path.Combine(h.Host.Paths.GameAssetsDir, "ui", "login.bundle")));
    }

    [Fact]
    public async Task Stop_game_closes_the_process_running_at_the_game_path()
    {
        using var h = new LauncherHarness();
        Directory.CreateDirectory(h.Host.Paths.GameDir);
        // /bin/sleep copied to the game path and run with 60 stays alive long enough to be found.
        // Eventually waits until IsGameRunning detects it by its path.
        File.Copy("/bin/sleep", h.Host.GameExePath);
        File.SetUnixFileMode(h.Host.GameExePath, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var game = Process.Start(h.Host.GameExePath, "60");
        await Eventually(h.Host.IsGameRunning);

        await h.Send("stopGame");

        // HasExited is checked right after the command, so stopGame must wait for the process to
        // end before it returns.
        Assert.True(game.HasExited);
        Assert.False(h.Last("gameRunning").GetProperty("running").GetBoolean());
    }

    [Fact]
    public async Task A_newer_launcher_is_downloaded_before_any_game_sync()
    {
        using var h = new LauncherHarness();
        var setup = "Builds/Launcher/Bot/Default/RaptorLauncher-Setup-1.1.exe";
        File.WriteAllText(h.Storage(setup), "setup 1.1");
        // The config advertises launcher version 1.1 with its setup file at a storage URL on the
        // harness server.
        h.WriteConfig("1.1", h.Server.BaseUrl + "storage/" + setup);
        await h.SignUpAsync(Phone, verified: true);

        await h.Send("startGame");

        var path = h.Last("launcherUpdateReady").GetProperty("path").GetString()!;
        Assert.Equal(Path.Combine(h.Host.Paths.Root, "Downloads", "RaptorLauncher-Setup-1.1.exe"), path);
        Assert.Equal("setup 1.1", File.ReadAllText(path));
        // The setup file is saved under Root/Downloads with its own file name, and the game
        // directory stays empty. This shows the launcher update is handled before, and instead of,
        // any game sync.
        Assert.Empty(Directory.EnumerateFiles(h.Host.Paths.GameDir, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Home_lists_come_from_the_home_api_and_are_empty_when_it_is_down()
    {
        using var h = new LauncherHarness();
        foreach (var (command, type, file) in new[]
                 {
                     ("getNews", "newsData", "news"), ("getLinks", "linksData", "links"),
                     ("getServers", "serverList", "servers"), ("getBanners", "bannerData", "banners")
                 })
        {
            await h.Send(command);
            var expected = JsonDocument.Parse(File.ReadAllText(Path.Combine(h.DataDir, "home", file + ".json"))).RootElement;
            // Each reply's list must equal the JSON file the server serves from DataDir/home.
            Assert.True(JsonElement.DeepEquals(expected, h.Last(type).GetProperty("list")), type);
        }

        // With the server stopped, the request fails and the launcher answers with an empty list
        // rather than no message.
        h.Server.Dispose();
        await h.Send("getNews");
        Assert.Equal(0, h.Last("newsData").GetProperty("list").GetArrayLength());
    }

    [Fact]
    public async Task Page_commands_for_server_feedback_links_toasts_window_and_state()
    {
        using var h = new LauncherHarness();
        await h.Send("selectServer", new { serverName = "  " });
        // A server name that is only whitespace is ignored, so no LastServerName file is written.
        Assert.False(File.Exists(Path.Combine(h.Host.Paths.GameLocalDir, "LastServerName")));

        await h.Send("submitFeedback", new { feedback = " " });
        // Blank feedback is rejected with result -1 even before any login.
        Assert.Equal(-1, h.Last("feedbackResult").GetProperty("result").GetInt32());
        await h.SignUpAsync(Phone);
        await h.Send("submitFeedback", new { feedback = "画面卡顿", server = "一区" });
        Assert.True(h.Last("feedbackResult").GetProperty("ok").GetBoolean());
        // Accepted feedback must reach the server as CID 1407 with its text.
        Assert.Contains(h.Server.Received, r => r.Cid == 1407 && r.Text.Contains("画面卡顿"));

        // The logger is switched on only around this call to capture the refusal of a file: URL.
        // The finally block restores the setting because it is static and shared across tests.
        FileLogger.Enabled = true;
        try { await h.Send("openUrl", new { url = "file:///etc/passwd" }); }
        finally { FileLogger.Enabled = false; }
        Assert.Contains("拒绝打开非 http(s) 链接", File.ReadAllText(Path.Combine(h.Host.Paths.Root, "Logs", "launcher.log")));

        await h.Send("showToast", new { text = "你好" });
        Assert.Equal("你好", h.Last("toast").GetProperty("text").GetString());

        string? action = null;
        // windowControl is expected to raise WindowActionRequested with the action string rather
        // than reply with a message.
        h.Bridge.WindowActionRequested += a => action = a;
        await h.Send("windowControl", new { action = "minimize" });
        Assert.Equal("minimize", action);

        await h.Send("getAuthState");
        Assert.Equal(Phone, h.Last("authState").GetProperty("phone").GetString());
        await h.Send("getSavedAccounts");
        // The sign-up above did not ask to remember the account, so no saved accounts are listed.
        Assert.Equal(0, h.Last("savedAccounts").GetProperty("accounts").GetArrayLength());
    }

    [Fact]
    public async Task The_games_old_login_data_is_imported_after_a_login_with_no_saved_accounts()
    {
        using var h = new LauncherHarness();
        await h.SignUpAsync(Phone);
        await h.Send("logout");
        Directory.CreateDirectory(h.Host.Paths.GameLocalDir);
        // Writes the game's old LoginData, encrypted the same way the game stores it. Its second
        // entry has a blank account.
        File.WriteAllText(Path.Combine(h.Host.Paths.GameLocalDir, "LoginData"), PreferenceCrypto.EncryptToBase64(
            """{"Secret":"","Accounts":[{"Account":"13900000000","Password":"old"},{"Account":" ","Password":"x"}]}"""));

        await h.Send("login", new { account = Phone, password = "pass1234" });

        // The import happens after login completes, hence the polling. Only one account arrives,
        // because the entry with a blank account is skipped, and its old password is kept.
        await Eventually(() => h.Host.Store.GetSavedAccounts().Count == 1);
        Assert.Equal("old", h.Host.Store.GetSavedAccounts()[0].Password);
    }

    [Fact]
    public async Task A_crash_report_reaches_the_exception_cid()
    {
        using var h = new LauncherHarness();
        // ReportExceptionAsync returns true once the report is sent. Both the message and the
        // stack text must arrive in the record for CID 1405.
        Assert.True(await h.Host.Telemetry.ReportExceptionAsync("启动失败", "at App.OnStartup"));
        Assert.Contains(h.Server.Received, r => r.Cid == 1405 && r.Text.Contains("启动失败") && r.Text.Contains("at App.OnStartup"));
    }

    [Fact]
    public async Task A_499_from_the_gateway_ends_the_session()
    {
        using var h = new LauncherHarness();
        await h.SignUpAsync(Phone);
        var invalidated = false;
        h.Host.Auth.SessionInvalidated += () => invalidated = true;
        // Replacing the token with one the server does not know makes the next call that needs a
        // session get 499 from the gateway.
        h.Host.Store.Current!.Token = "revoked-token";

        await h.Send("submitRealName", new { realName = "张三", realIdCard = "110101199001011234" });

        Assert.True(invalidated);
        await h.Send("getAuthState");
        // The 499 must both raise SessionInvalidated and leave the launcher signed out.
        Assert.False(h.Last("authState").GetProperty("loggedIn").GetBoolean());
    }
}
