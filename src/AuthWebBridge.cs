/*
 * Bridges a WebView2 page to the launcher's services. HandleAsync receives a command name plus its
 * JSON payload and routes it to a handler. Each handler calls into AppHost (Auth, Update, Http,
 * Store, Telemetry and others) and reports back only through Emit. Emit wraps fields in a
 * dictionary tagged with a "type" key and passes it to the injected sink. Two pieces of state span
 * calls: the Wx QR session (one background poll plus the last token) and the start-game gate,
 * which keeps update-and-launch runs from overlapping.
 */
using System.Text.Json;
using System.Windows;
using RaptorLauncher.Models;
using RaptorLauncher.Services;

namespace RaptorLauncher;

/// <summary>
/// 处理来自 WebView2 face 页面的 postMessage 命令，并把异步结果推回页面。
/// </summary>
public sealed class AuthWebBridge
{
    /// <summary>
    /// Shared service container; every handler reaches auth, update, storage, paths and logging
    /// through it.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// Sink for every message sent to the page; Emit is the only code that calls it.
    /// </summary>
    private readonly Action<IDictionary<string, object?>> _emit;
    /// <summary>
    /// Cancellation source for the single background Wx poll; null when no poll is running.
    /// StartWxPoll replaces it and StopWxPoll clears it.
    /// </summary>
    private CancellationTokenSource? _wxPollCts;
    private const string HomeApiBase = "https://api.launcher.example";
    /// <summary>
    /// The RAPTOR_HOME_API environment variable, when set, replaces the built-in base for the news,
    /// links, servers and banners endpoints.
    /// </summary>
    private readonly string _homeApiBase = Environment.GetEnvironmentVariable("RAPTOR_HOME_API") ?? HomeApiBase;
    /// <summary>
    /// Token of the Wx session last started. WxConfirmLoginAsync falls back to it when the page
    /// omits a token, and StopWxPoll resets it to empty.
    /// </summary>
    private string _wxToken = "";
    /// <summary>
    /// Capacity of one: at most one StartGameAsync run proceeds at a time in this process.
    /// </summary>
    private readonly SemaphoreSlim _startGameGate = new(1, 1);

    // 供宿主订阅页面侧的窗口控制请求。
    public event Action<string>? WindowActionRequested;

    /// <summary>
    /// The emit delegate is stored as given; no message is sent until a command arrives.
    /// </summary>
    public AuthWebBridge(AppHost host, Action<IDictionary<string, object?>> emit)
    {
        _host = host;
        _emit = emit;
    }

    /// <summary>
    /// Keys are written in order after "type", so a later duplicate key overwrites an earlier one.
    /// A field named "type" would also replace the message type.
    /// </summary>
    public void Emit(string type, params (string Key, object? Value)[] fields)
    {
        var dict = new Dictionary<string, object?> { ["type"] = type };
        foreach (var (k, v) in fields) dict[k] = v;
        _emit(dict);
    }

    /// <summary>
    /// Each case is awaited, so an exception from a handler without its own try/catch propagates to
    /// whoever called HandleAsync. The SMS, forgot-password, real-name and phone-verify handlers
    /// have no catch of their own.
    /// </summary>
    public async Task HandleAsync(string command, JsonElement root)
    {
        switch (command)
        {
            case "login":
                await LoginAsync(root);
                break;
            case "register":
                await RegisterAsync(root);
                break;
            case "sendSms":
                await SendSmsAsync(root);
                break;
            case "forgotPassword":
                await ForgotPasswordAsync(root);
                break;
            case "logout":
                Logout();
                break;
            case "switchAccount":
                SwitchAccount();
                break;
            case "getAuthState":
                PushAuthState();
                break;
            case "getSavedAccounts":
                PushSavedAccounts();
                break;
            case "getRegisterPolicy":
                await PushRegisterPolicyAsync();
                break;
            case "submitRealName":
                await SubmitRealNameAsync(root);
                break;
            case "submitPhoneVerify":
                await SubmitPhoneVerifyAsync(root);
                break;
            case "sendPhoneVerifySms":
                await SendPhoneVerifySmsAsync();
                break;
            case "wxStartSession":
                await WxStartSessionAsync(root);
                break;
            case "wxConfirmLogin":
                await WxConfirmLoginAsync(root);
                break;
            case "wxStopSession":
                StopWxPoll();
                break;
            case "startGame":
                await StartGameAsync();
                break;
            case "stopGame":
                await StopGameAsync();
                break;
            case "showToast":
                // "text" takes priority over "message"; with neither present the toast text is
                // empty.
                Emit("toast", ("text", Str(root, "text") ?? Str(root, "message") ?? ""));
                break;
            case "openUrl":
                OpenUrl(root);
                break;
            case "copyDeviceId":
                CopyDeviceId();
                break;
            case "confirmResult":
                // Only logged; nothing is sent back to the page.
                _host.Logger.Info($"confirmResult confirmed={Bool(root, "confirmed")}");
                break;
            case "getNews":
                await GetNewsAsync();
                break;
            case "getLinks":
                await GetLinksAsync();
                break;
            case "getServers":
                await GetServersAsync();
                break;
            case "getBanners":
                await GetBannersAsync();
                break;
            case "selectServer":
                // Accepts either "serverName" or "name"; a blank or missing value is ignored
                // inside WriteServerSelection.
                WriteServerSelection(Str(root, "serverName") ?? Str(root, "name"));
                break;
            case "submitFeedback":
                await SubmitFeedbackAsync(root);
                break;
            case "windowControl":
                // Raised with an empty string when "action" is missing; the subscriber decides
                // what each action means.
                WindowActionRequested?.Invoke(Str(root, "action") ?? "");
                break;
            default:
                // Unknown commands are logged and dropped, so the page gets no reply for them.
                _host.Logger.Warn("未知命令: " + command);
                break;
        }
    }

    /// <summary>
    /// The news, links, servers and banners fetchers share one pattern. Each GETs the endpoint,
    /// forwards the parsed JSON root under "list", and on any failure (network or parse) sends an
    /// empty list so the page always receives an answer.
    /// </summary>
    private async Task GetNewsAsync()
    {
        try
        {
            var json = await _host.Http.GetStringAsync(_homeApiBase + "/api/dinosaur/news");
            using var doc = JsonDocument.Parse(json);
            // Clone detaches the element from the JsonDocument, which is disposed when this scope
            // ends; without it the emitted value would point into freed memory.
            Emit("newsData", ("list", doc.RootElement.Clone()));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("GetNewsAsync 失败", ex);
            // An empty array replaces the data, so the page renders an empty section rather than
            // waiting.
            Emit("newsData", ("list", Array.Empty<object>()));
        }
    }

    private async Task GetLinksAsync()
    {
        try
        {
            var json = await _host.Http.GetStringAsync(_homeApiBase + "/api/dinosaur/links");
            using var doc = JsonDocument.Parse(json);
            // Cloned for the same reason as in GetNewsAsync: the document is disposed after this
            // block.
            Emit("linksData", ("list", doc.RootElement.Clone()));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("GetLinksAsync 失败", ex);
            Emit("linksData", ("list", Array.Empty<object>()));
        }
    }

    private async Task GetServersAsync()
    {
        try
        {
            var json = await _host.Http.GetStringAsync(_homeApiBase + "/api/dinosaur/servers");
            using var doc = JsonDocument.Parse(json);
            // The server list is passed through unchanged; the page later sends back the chosen
            // name via selectServer.
            Emit("serverList", ("list", doc.RootElement.Clone()));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("GetServersAsync 失败", ex);
            Emit("serverList", ("list", Array.Empty<object>()));
        }
    }

    private async Task GetBannersAsync()
    {
        try
        {
            var json = await _host.Http.GetStringAsync(_homeApiBase + "/api/dinosaur/banners");
            using var doc = JsonDocument.Parse(json);
            // Cloned before the using-scoped document is disposed.
            Emit("bannerData", ("list", doc.RootElement.Clone()));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("GetBannersAsync 失败", ex);
            Emit("bannerData", ("list", Array.Empty<object>()));
        }
    }

    private void WriteServerSelection(string? name)
    {
        // Blank names are dropped silently, with no toast and no file write.
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            var gameLocalDir = _host.Paths.GameLocalDir;
            // Creates the game's local folder if it is missing, so the two writes below do not
            // fail on a fresh install.
            Directory.CreateDirectory(gameLocalDir);
            // The same name is written to both LastSelectName and LastServerName, overwriting any
            // earlier choice.
            File.WriteAllText(Path.Combine(gameLocalDir, "LastSelectName"), name);
            File.WriteAllText(Path.Combine(gameLocalDir, "LastServerName"), name);
            _host.Logger.Info("已记录所选区服: " + name + " -> " + gameLocalDir);
            Emit("toast", ("text", "已选择区服：" + name));
        }
        catch (Exception ex)
        {
            // Write failures are only logged; the success toast is skipped because it comes after
            // the writes.
            _host.Logger.Error("写区服选择失败", ex);
        }
    }

    /// <summary>
    /// Reports through "feedbackResult" in every case. ok is true only when the service returns
    /// exactly 0. A null result is reported as -1 and counts as failure, and so does any non-zero
    /// code.
    /// </summary>
    private async Task SubmitFeedbackAsync(JsonElement root)
    {
        // Reads the first non-null of "feedback", "text" or "content"; the page may use any of
        // these keys.
        var txt = Str(root, "feedback") ?? Str(root, "text") ?? Str(root, "content") ?? "";
        var server = Str(root, "server");
        if (string.IsNullOrWhiteSpace(txt))
        {
            // Empty or whitespace-only feedback is rejected locally, and the service is not
            // called.
            Emit("feedbackResult", ("ok", false), ("result", -1), ("message", "反馈内容为空"));
            return;
        }
        try
        {
            var result = await _host.Telemetry.SubmitFeedbackAsync(txt, server);
            var ok = result == 0;
            _host.Logger.Info($"submitFeedback result={result}");
            Emit("feedbackResult",
                ("ok", ok),
                ("result", result ?? -1),
                ("message", ok ? "反馈已提交，感谢您的反馈" : "反馈提交失败，请稍后再试"));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("submitFeedback failed", ex);
            Emit("feedbackResult", ("ok", false), ("result", -1), ("message", "反馈提交异常"));
        }
    }

    /// <summary>
    /// Brackets the call with authLoading true/false; the finally block clears the loading flag
    /// even when the service throws. Success goes through PostAuthOutcome, and failure forwards the
    /// service's message and result code.
    /// </summary>
    private async Task LoginAsync(JsonElement root)
    {
        Emit("authLoading", ("loading", true));
        try
        {
            var req = new LoginRequest
            {
                Account = Str(root, "account") ?? "",
                Password = Str(root, "password") ?? "",
                RememberAccount = Bool(root, "remember")
            };
            // Success needs both the Success flag and a non-null Session; a success without a
            // session is reported as an authError carrying the service's message.
            var result = await _host.Auth.LoginAsync(req);
            if (result.Success && result.Session != null)
                PostAuthOutcome(result.Session);
            else
                Emit("authError", ("message", result.Message), ("code", result.ResultCode));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("登录失败", ex);
            // Code -1 marks a local exception rather than a server-side rejection.
            Emit("authError", ("message", "登录异常，请稍后再试"), ("code", -1));
        }
        finally
        {
            Emit("authLoading", ("loading", false));
        }
    }

    /// <summary>
    /// Same loading bracket and outcome handling as LoginAsync; a successful registration signs the
    /// user in through PostAuthOutcome.
    /// </summary>
    private async Task RegisterAsync(JsonElement root)
    {
        Emit("authLoading", ("loading", true));
        try
        {
            var req = new RegisterRequest
            {
                Account = Str(root, "account") ?? "",
                Password = Str(root, "password") ?? "",
                ConfirmPassword = Str(root, "confirmPassword") ?? Str(root, "password") ?? "",
                Name = Str(root, "name") ?? "",
                VerifyCode = Str(root, "verifyCode") ?? "",
                RegisterCode = Str(root, "registerCode") ?? "",
                WxToken = Str(root, "wxToken") ?? ""
            };
            var result = await _host.Auth.RegisterAsync(req);
            if (result.Success && result.Session != null)
                PostAuthOutcome(result.Session);
            else
                Emit("authError", ("message", result.Message), ("code", result.ResultCode));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("注册失败", ex);
            Emit("authError", ("message", "注册异常，请稍后再试"), ("code", -1));
        }
        finally
        {
            Emit("authLoading", ("loading", false));
        }
    }

    /// <summary>
    /// sendMsgType 2 sends a forgot-password code to the phone. Any other value, including the
    /// default 1 when the field is missing or unparsable, sends a registration code using the
    /// password and name as well.
    /// </summary>
    private async Task SendSmsAsync(JsonElement root)
    {
        var sendType = Int(root, "sendMsgType", 1);
        var phone = Str(root, "phone") ?? "";
        if (sendType == 2)
        {
            var r = await _host.Auth.SendForgotPasswordSmsAsync(phone);
            if (r.Success) Emit("toast", ("text", r.Message));
            else Emit("authError", ("message", r.Message), ("code", r.ResultCode));
            // Returns early so the forgot-password path never falls through to the registration
            // SMS.
            return;
        }
        var password = Str(root, "password") ?? "";
        var name = Str(root, "name") ?? "";
        var reg = await _host.Auth.SendRegisterSmsAsync(phone, password, name);
        if (reg.Success) Emit("toast", ("text", reg.Message));
        else Emit("authError", ("message", reg.Message), ("code", reg.ResultCode));
    }

    /// <summary>
    /// Success only shows the service's message as a toast and does not sign the user in. dataType
    /// defaults to 1, and confirmPassword falls back to password.
    /// </summary>
    private async Task ForgotPasswordAsync(JsonElement root)
    {
        var req = new ForgotPasswordRequest
        {
            Account = Str(root, "account") ?? "",
            VerifyCode = Str(root, "verifyCode") ?? "",
            Password = Str(root, "password") ?? "",
            ConfirmPassword = Str(root, "confirmPassword") ?? Str(root, "password") ?? "",
            DataType = Int(root, "dataType", 1)
        };
        var r = await _host.Auth.ForgotPasswordAsync(req);
        if (r.Success) Emit("toast", ("text", r.Message));
        else Emit("authError", ("message", r.Message), ("code", r.ResultCode));
    }

    /// <summary>
    /// After a successful submission, an existing session goes through PostAuthOutcome again, which
    /// refreshes state and re-emits any flags still required. With no session, only the state
    /// snapshot is pushed.
    /// </summary>
    private async Task SubmitRealNameAsync(JsonElement root)
    {
        var realName = Str(root, "realName") ?? "";
        var realId = Str(root, "realIdCard") ?? "";
        var result = await _host.Auth.SubmitRealNameAsync(realName, realId);
        if (result.Success)
        {
            if (_host.Auth.CurrentSession != null)
                PostAuthOutcome(_host.Auth.CurrentSession);
            else
                PushAuthState();
            Emit("toast", ("text", "实名信息已提交"));
        }
        else
        {
            Emit("authError", ("message", result.Message), ("code", result.ResultCode));
        }
    }

    /// <summary>
    /// A successful verification only refreshes the state snapshot; the page reads needPhoneVerify
    /// from it.
    /// </summary>
    private async Task SubmitPhoneVerifyAsync(JsonElement root)
    {
        var verifyCode = Str(root, "verifyCode") ?? "";
        var result = await _host.Auth.SubmitPhoneVerifyAsync(verifyCode);
        if (result.Success)
        {
            PushAuthState();
            Emit("toast", ("text", "验证成功"));
        }
        else
        {
            Emit("authError", ("message", result.Message), ("code", result.ResultCode));
        }
    }

    private async Task SendPhoneVerifySmsAsync()
    {
        var result = await _host.Auth.SendPhoneVerifySmsAsync();
        if (result.Success)
            Emit("toast", ("text", result.Message));
        else
            Emit("authError", ("message", result.Message), ("code", result.ResultCode));
    }

    /// <summary>
    /// The order matters: the state pushed right after Auth.Logout reports loggedIn false before
    /// the page opens the login panel.
    /// </summary>
    private void Logout()
    {
        _host.Auth.Logout();
        PushAuthState();
        Emit("openLoginPanel", ("reason", "logout"));
    }

    /// <summary>
    /// Behaves exactly like Logout; only the reason sent with openLoginPanel differs, so the page
    /// can tell the two apart.
    /// </summary>
    private void SwitchAccount()
    {
        _host.Auth.Logout();
        PushAuthState();
        Emit("openLoginPanel", ("reason", "switchAccount"));
    }

    /// <summary>
    /// Sends a snapshot taken from Auth at this moment; the page treats it as the full auth state,
    /// not a delta.
    /// </summary>
    private void PushAuthState()
    {
        var s = _host.Auth.GetStateSnapshot();
        Emit("authState",
            ("loggedIn", s.LoggedIn),
            ("account", s.Account),
            ("name", s.Name),
            ("headImg", s.HeadImgUrl),
            ("displayId", s.DisplayId),
            ("phone", s.Phone),
            ("needRealName", s.NeedRealName),
            ("needPhoneVerify", s.NeedPhoneVerify));
    }

    private void PushSavedAccounts()
    {
        // Each saved account is sent to the page together with its stored password, in the order
        // GetSavedAccounts returns them.
        var accounts = _host.Auth.GetSavedAccounts()
            .Select(a => new { account = a.Account, password = a.Password })
            .ToList();
        Emit("savedAccounts", ("accounts", accounts));
    }

    /// <summary>
    /// Tells the page which registration inputs are required: SMS code, register code and Wx.
    /// </summary>
    private async Task PushRegisterPolicyAsync()
    {
        var p = await _host.Auth.GetRegisterPolicyAsync();
        Emit("registerPolicy",
            ("requiresSms", p.RequiresSms),
            ("requiresRegisterCode", p.RequiresRegisterCode),
            ("requiresWx", p.RequiresWx));
    }

    /// <summary>
    /// Shared success path for password, registration, real-name and Wx sign-in. It clears any
    /// pending logout marker first, then pushes state, then emits the follow-up requirement flags.
    /// An ISVerify of 0 and a non-zero NeedNppa can both fire before authSuccess. Finally it may
    /// start the background import.
    /// </summary>
    private void PostAuthOutcome(AuthSession session)
    {
        GameAuthLogoutBridge.ClearPendingLogout(_host.Paths.LauncherLocalDir);
        PushAuthState();
        if (session.ISVerify == 0)
            Emit("authPhoneVerifyRequired");
        if (session.NeedNppa != 0)
            Emit("authRealNameRequired");
        Emit("authSuccess");
        ImportGameLoginDataOnce();
    }

    /// <summary>登录成功后，若本地尚无任何已保存账号，则在后台把游戏目录中的旧登录数据导入到已保存账号；
    /// 本地已有账号时完全跳过，确保不影响已存凭据。</summary>
    private void ImportGameLoginDataOnce()
    {
        // The outer try covers reading the store and settings; the inner try covers the import
        // thread. A failure in either is only logged.
        try
        {
            // Skips the import whenever at least one account is saved; it runs again on later
            // sign-ins as long as the store stays empty.
            if (_host.Store.GetSavedAccounts().Count > 0) return;
            // The secret is read on the calling thread and captured by the closure; a null secret
            // becomes an empty string.
            var launcherSecret = _host.Settings.Secret ?? "";
            // Fire-and-forget: the sign-in path does not wait for the import, and its result only
            // shows up in the log.
            _ = Task.Run(() =>
            {
                try
                {
                    var n = GameLoginDataImporter.TryImport(
                        _host.Store, _host.Paths, launcherSecret, _host.Logger);
                    if (n > 0) _host.Logger.Info($"GameLoginDataImporter 导入账号数={n}");
                }
                catch (Exception ex)
                {
                    _host.Logger.Error("GameLoginDataImporter failed", ex);
                }
            });
        }
        catch (Exception ex)
        {
            _host.Logger.Error("ImportGameLoginDataOnce failed", ex);
        }
    }

    private async Task WxStartSessionAsync(JsonElement root)
    {
        // Any mode other than "register" (case-insensitive), including a missing one, starts a
        // login session.
        var mode = Str(root, "mode") ?? "login";
        var isLogin = !mode.Equals("register", StringComparison.OrdinalIgnoreCase);
        try
        {
            var session = await _host.Auth.WxStartSessionAsync(isLogin);
            Emit("wxQr",
                ("mode", isLogin ? "login" : "register"),
                ("token", session.Token),
                ("authUrl", session.AuthUrl));
            // Polling starts right after the QR data is sent, so the page can show the code while
            // the background loop waits.
            StartWxPoll(session.Token);
            // Assigned after StartWxPoll because StartWxPoll calls StopWxPoll, which resets
            // _wxToken to empty; in the reverse order the token would be wiped.
            _wxToken = session.Token;
        }
        catch (Exception ex)
        {
            _host.Logger.Error("微信取票失败", ex);
            // Code 80 is the result code used for a failure to fetch the QR session.
            Emit("authError", ("message", "获取微信二维码失败"), ("code", 80));
        }
    }

    /// <summary>
    /// Manual check that the page can trigger. It polls once and, on any final state, cancels the
    /// background poll before acting on it. A still-pending scan is reported as an authError with
    /// the poll's result code.
    /// </summary>
    private async Task WxConfirmLoginAsync(JsonElement root)
    {
        // A token in the payload takes priority; otherwise the last started session's token is
        // used, and with neither the call does nothing.
        var token = Str(root, "token") ?? _wxToken;
        if (string.IsNullOrWhiteSpace(token)) return;
        try
        {
            var poll = await _host.Auth.WxPollAsync(token);
            // Cancelled first so the background loop stops polling once this call has taken over
            // the final state.
            if (poll.IsSuccess || poll.IsNotRegistered || poll.IsAlreadyRegistered) StopWxPoll();
            if (poll.IsSuccess)
            {
                var result = await _host.Auth.LoginWithWeChatAsync(token);
                if (result.Success && result.Session != null)
                    PostAuthOutcome(result.Session);
                else
                    Emit("authError", ("message", result.Message), ("code", result.ResultCode));
                return;
            }
            if (poll.IsNotRegistered)
            {
                Emit("wxNotRegistered", ("token", token), ("message", poll.Message));
                return;
            }
            if (poll.IsAlreadyRegistered)
            {
                Emit("wxAlreadyRegistered", ("token", token), ("message", poll.Message));
                return;
            }
            Emit("authError", ("message", "扫码未完成或已失效"), ("code", poll.ResultCode));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("微信确认失败", ex);
            Emit("authError", ("message", "微信登录失败"), ("code", -1));
        }
    }

    /// <summary>
    /// Runs one background poll per session. It waits 5 seconds before each poll and stops after 60
    /// seconds of elapsed time, which is roughly twelve polls. It ends on success (sign-in),
    /// not-registered or already-registered, or when cancelled.
    /// </summary>
    private void StartWxPoll(string token)
    {
        // Cancels any earlier poll, so only one loop is ever polling.
        StopWxPoll();
        // Captured as a local so the loop keeps checking its own source even after _wxPollCts is
        // replaced or cleared.
        var cts = new CancellationTokenSource();
        _wxPollCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The elapsed time is checked before each wait. At 55 s the loop still waits and
                // polls once more, near 60 s, and then exits without telling the page.
                while (!cts.IsCancellationRequested && sw.Elapsed < TimeSpan.FromSeconds(60))
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cts.Token);
                    // Re-checked after the delay because cancellation may land between the delay
                    // finishing and the next request.
                    if (cts.IsCancellationRequested) break;
                    var poll = await _host.Auth.WxPollAsync(token, cts.Token);
                    if (poll.IsSuccess)
                    {
                        var result = await _host.Auth.LoginWithWeChatAsync(token, cts.Token);
                        if (result.Success && result.Session != null)
                            PostAuthOutcome(result.Session);
                        else
                            Emit("authError", ("message", result.Message), ("code", result.ResultCode));
                        return;
                    }
                    if (poll.IsNotRegistered)
                    {
                        Emit("wxNotRegistered", ("token", token), ("message", poll.Message));
                        return;
                    }
                    if (poll.IsAlreadyRegistered)
                    {
                        Emit("wxAlreadyRegistered", ("token", token), ("message", poll.Message));
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _host.Logger.Error("微信轮询失败", ex);
            }
        }, cts.Token);
    }

    /// <summary>
    /// Public so the host can end the poll too. Calling it when no poll exists is harmless, because
    /// both calls are null-conditional.
    /// </summary>
    public void StopWxPoll()
    {
        _wxPollCts?.Cancel();
        _wxPollCts?.Dispose();
        _wxPollCts = null;
        // Clearing the token means a later wxConfirmLogin without an explicit token does nothing.
        _wxToken = "";
    }

    /// <summary>
    /// Checks, in order: the in-process gate, the cross-process file lock, login, and whether the
    /// game is already running. Then it fetches remote config, updates the launcher or the game as
    /// needed, prepares a session and launches. Every early return still goes through both finally
    /// blocks.
    /// </summary>
    private async Task StartGameAsync()
    {
        // 用进程内信号量 + 跨进程文件锁防止重复触发更新/启动
        if (!await _startGameGate.WaitAsync(0))
        {
            // WaitAsync(0) does not wait, so a second click while a run is in progress gets this
            // toast at once.
            Emit("toast", ("text", "更新/启动正在进行，请稍候"));
            return;
        }
        try
        {
            var lockPath = Path.Combine(_host.Paths.LauncherLocalDir, "startgame.lock");
            // The launcher's local folder may not exist yet, and the lock file cannot be created
            // without it.
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
            FileStream? startLock;
            try
            {
                // FileShare.None makes the open fail with IOException while another launcher
                // process holds the same file, which is what serves as the cross-process lock.
                startLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Emit("toast", ("text", "更新/启动正在进行，请稍候"));
                // Returns before the inner try, so there is no lock to release here; only the
                // outer finally runs and releases the gate.
                return;
            }
            try
            {
                if (!_host.Auth.IsLoggedIn)
                {
                    Emit("toast", ("text", "请先登录"));
                    Emit("openLoginPanel", ("reason", "notLoggedIn"));
                    return;
                }
                if (_host.IsGameRunning())
                {
                    Emit("toast", ("text", "游戏已在运行"));
                    return;
                }

                // Progress<T> raises PushProgress through the synchronization context captured
                // here, so update reports reach the page on the thread that started the run.
                var progress = new Progress<UpdateProgress>(PushProgress);
                try
                {
                    Emit("progress", ("stage", "check"), ("percent", 0), ("text", "检查更新..."));
                    var remote = await _host.Config.FetchRemoteAsync(
                        _host.Settings.StoragePublic,
                        _host.Settings.LocalGameVersion,
                        DeviceInfoService.GetDeviceId(),
                        DeviceInfoService.GetPrimaryMac(),
                        _host.Store.Current?.Token);
                    // A null config ends the run with an error stage; nothing is downloaded or
                    // launched.
                    if (remote == null)
                    {
                        Emit("progress", ("stage", "error"), ("text", "获取远程配置失败"), ("error", "配置获取失败"));
                        Emit("toast", ("text", "获取更新配置失败"));
                        return;
                    }
                    // Stored on the host so code outside this method can read the config most
                    // recently fetched.
                    _host.LastRemoteConfig = remote;

                    var check = await _host.Update.CheckAsync(remote, progress);
                    if (check.NeedsLauncherUpdate)
                    {
                        // A null or blank path means the download failed. In that case the
                        // launcher update is skipped and the game path continues below.
                        var setupPath = await TryDownloadLauncherSetupAsync(check, progress);
                        if (!string.IsNullOrWhiteSpace(setupPath))
                        {
                            Emit("progress", ("stage", "done"), ("percent", 100), ("text", "登录器更新包已下载"));
                            Emit("toast", ("text", "登录器更新包已下载，即将启动安装"));
                            Emit("launcherUpdateReady", ("path", setupPath));
                            // Returns straight after handing off to the installer, because the
                            // application is about to shut down.
                            StartInstallerAndShutdown(setupPath);
                            return;
                        }
                        Emit("toast", ("text", "登录器需要更新，安装包下载失败，继续启动游戏"));
                    }

                    // Game and patch updates share one UpdateAsync call, driven by the check
                    // result.
                    if (check.NeedsGameUpdate || check.NeedsPatchUpdate)
                    {
                        Emit("progress", ("stage", "update"), ("percent", 0), ("text", "开始下载更新..."));
                        await _host.Update.UpdateAsync(check, progress);
                    }

                    var session = await _host.Auth.PrepareSessionForGameLaunchAsync();
                    if (session == null)
                    {
                        var s = _host.Auth.GetStateSnapshot();
                        // Picks the first failing condition. For example, a signed-in user who
                        // still needs both real-name and phone verification sees the real-name
                        // reason. "会话刷新失败" is shown only when none of the snapshot flags explain
                        // the null session.
                        var reason = !s.LoggedIn ? "未登录"
                            : s.NeedRealName ? "需先完成实名认证"
                            : s.NeedPhoneVerify ? "需先完成手机验证"
                            : "会话刷新失败";
                        Emit("toast", ("text", "无法启动游戏：" + reason));
                        return;
                    }

                    // Launches without waiting for the game to exit; gameRunning true is pushed
                    // straight after.
                    var result = _host.Update.Launch(remote, session);
                    Emit("progress", ("stage", "done"), ("percent", 100), ("text", "启动完成"));
                    Emit("toast", ("text", "游戏启动成功"));
                    Emit("gameRunning", ("running", true));
                    _host.Logger.Info($"游戏已启动 PID={result.Handle.Id} 参数={result.Args}");
                }
                catch (InvalidOperationException ex)
                {
                    // 业务拒绝 → 把原因透传给用户
                    _host.Logger.Warn("启动游戏被拒绝: " + ex.Message);
                    // Only InvalidOperationException messages are shown to the user verbatim.
                    // Other exceptions are caught below and shown with a generic prefix plus an
                    // error progress stage.
                    Emit("toast", ("text", ex.Message));
                }
                catch (Exception ex)
                {
                    _host.Logger.Error("启动游戏失败", ex);
                    Emit("progress", ("stage", "error"), ("text", "启动失败"));
                    Emit("toast", ("text", "启动游戏失败：" + ex.Message));
                }
            }
            finally
            {
                // Closing the stream releases the lock before the file is deleted.
                startLock?.Dispose();
                // Deleting can fail when another process has the file open; the failure is
                // ignored, and the file is simply reopened with OpenOrCreate next time.
                try { File.Delete(lockPath); } catch { /* 可能仍被其他进程持有 */ }
            }
        }
        finally
        {
            // Always released, whichever branch returned, so the next startGame is accepted.
            _startGameGate.Release();
        }
    }

    private async Task StopGameAsync()
    {
        try
        {
            // gameRunning false and the toast are sent only after the close finishes without
            // throwing.
            await _host.Game.CloseOrKillGameAsync(_host.GameExePath);
            Emit("gameRunning", ("running", false));
            Emit("toast", ("text", "游戏已关闭"));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("关闭游戏失败", ex);
            Emit("toast", ("text", "关闭游戏失败"));
        }
    }

    /// <summary>
    /// Passes each update report through field by field; stage and text come from the update
    /// service rather than this class.
    /// </summary>
    private void PushProgress(UpdateProgress p)
    {
        Emit("progress",
            ("stage", p.Stage),
            ("percent", p.Percent),
            ("bytesCompleted", p.BytesCompleted),
            ("bytesTotal", p.BytesTotal),
            ("speed", p.SpeedBytesPerSecond),
            ("text", p.Text));
    }

    /// <summary>
    /// Never throws; any failure is logged and becomes null, which the caller treats as "continue
    /// launching the game".
    /// </summary>
    private async Task<string?> TryDownloadLauncherSetupAsync(UpdateCheckResult check, IProgress<UpdateProgress> progress)
    {
        try
        {
            Emit("progress", ("stage", "update"), ("percent", 0), ("text", "正在下载登录器更新..."));
            var path = await _host.Update.DownloadLauncherSetupAsync(check, progress);
            _host.Logger.Info("登录器更新包下载完成: " + path);
            return path;
        }
        catch (Exception ex)
        {
            _host.Logger.Error("下载登录器更新包失败", ex);
            return null;
        }
    }

    /// <summary>
    /// Starts the installer through the shell, then shuts the application down after 2.5 seconds.
    /// The shutdown task is started whether or not the installer launched.
    /// </summary>
    private void StartInstallerAndShutdown(string setupPath)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = setupPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _host.Logger.Error("启动登录器安装包失败", ex);
        }
        _ = Task.Run(async () =>
        {
            await Task.Delay(2500);
            try
            {
                // Application.Shutdown must run on the UI thread, so the background task marshals
                // it through the dispatcher; any exceptions from it are swallowed.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try { System.Windows.Application.Current.Shutdown(); }
                    catch { /* ignore */ }
                });
            }
            catch { /* ignore */ }
        });
    }

    /// <summary>
    /// Only absolute http or https URLs are opened. Relative paths and other schemes, such as file:
    /// or mailto:, are logged and dropped.
    /// </summary>
    private void OpenUrl(JsonElement root)
    {
        var url = Str(root, "url") ?? "";
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _host.Logger.Warn("拒绝打开非 http(s) 链接");
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _host.Logger.Error("打开链接失败", ex);
        }
    }

    private void CopyDeviceId()
    {
        var id = DeviceInfoService.GetDeviceId();
        try
        {
            // Clipboard access can throw; a failure is logged and shown as "复制失败".
            Clipboard.SetText(id);
            Emit("toast", ("text", "设备ID已复制到剪贴板"));
        }
        catch (Exception ex)
        {
            _host.Logger.Error("复制设备ID失败", ex);
            Emit("toast", ("text", "复制失败"));
        }
    }

    /// <summary>
    /// Returns null when the root is not an object, when the key is missing, or when the value is
    /// not a JSON string. For example, a numeric 5 gives null rather than "5".
    /// </summary>
    private static string? Str(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Accepts a JSON number that fits in int32 or a string that int.TryParse accepts. 12 and "12"
    /// both give 12, while 1.5 or "abc" give def.
    /// </summary>
    private static int Int(JsonElement root, string name, int def = 0)
    {
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out i)) return i;
        }
        return def;
    }

    /// <summary>
    /// True for JSON true, any non-zero int32 number, or the strings "1" and "true" (any case).
    /// "yes", "0", null and a missing key all give false.
    /// </summary>
    private static bool Bool(JsonElement root, string name)
    {
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n != 0;
            if (v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }
}
