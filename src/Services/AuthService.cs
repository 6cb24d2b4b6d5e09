/*
 * Handles account authentication against numbered CGI endpoints. Each public method encodes
 * request fields with the Proto helpers and posts them through the shared CgiClient. It then
 * parses the reply fields and turns the HTTP status and result code (field 1) into an AuthResult
 * or a small result object. A successful login or registration stores the session in
 * AuthSessionStore and starts an hourly background token refresh; refresh, invalidation, logout
 * and the pre-launch check all read or replace that same stored session. The constructor points
 * CgiClient's refresh and invalidation hooks back at this service.
 */
using RaptorLauncher.Core;
using RaptorLauncher.Models;
using System.Text;

namespace RaptorLauncher.Services;

/// <summary>登录/注册与令牌维护。</summary>
public sealed class AuthService
{
    /// <summary>
    /// Shared transport; the constructor assigns its OnRefreshRequested and
    /// OnSessionInvalidatedInternal hooks to this instance.
    /// </summary>
    private readonly CgiClient _cgi;
    private readonly LocalSettings _settings;
    private readonly PathLayout _paths;
    /// <summary>
    /// Holds the current session and the remembered accounts; CurrentSession and IsLoggedIn read
    /// straight through to it.
    /// </summary>
    private readonly AuthSessionStore _store;
    /// <summary>
    /// These four providers are invoked on every BuildLoginBody call, so each request carries their
    /// values at send time rather than at construction.
    /// </summary>
    private readonly Func<string> _getDeviceId;
    private readonly Func<string> _getMac;
    private readonly Func<string> _getVersion;
    private readonly Func<string> _getSignature;
    /// <summary>
    /// Source for the running refresh loop; StartTokenMaintenance replaces it, while Logout and
    /// InvalidateSession cancel it and set it to null.
    /// </summary>
    private CancellationTokenSource? _tokenMaintenanceCts;

    /// <summary>
    /// Raised only by InvalidateSession, after the store has been cleared, so handlers already see
    /// no current session.
    /// </summary>
    public event Action? SessionInvalidated;

    public AuthSession? CurrentSession => _store.Current;

    public bool IsLoggedIn => _store.IsLoggedIn;

    public AuthService(CgiClient cgi,
        LocalSettings settings,
        PathLayout paths,
        AuthSessionStore store,
        Func<string> getDeviceId,
        Func<string> getMac,
        Func<string> getVersion,
        Func<string> getSignature)
    {
        _cgi = cgi;
        _settings = settings;
        _paths = paths;
        _store = store;
        _getDeviceId = getDeviceId;
        _getMac = getMac;
        _getVersion = getVersion;
        _getSignature = getSignature;

        // Without a session or with a blank token this returns false and makes no request;
        // otherwise it is true only when CGI 1401 returns a new token.
        _cgi.OnRefreshRequested = async () =>
        {
            if (CurrentSession is null || string.IsNullOrWhiteSpace(CurrentSession.Token))
                return false;
            var refreshed = await RefreshAccessTokenAsync();
            return refreshed.Success;
        };
        // Client-detected invalid sessions go through InvalidateSession, so the refresh loop stops
        // and SessionInvalidated fires.
        _cgi.OnSessionInvalidatedInternal = () => InvalidateSession();
    }

    /// <summary>账号密码登录 CGI 1396。</summary>
    public async Task<AuthResult> LoginAsync(LoginRequest request, CancellationToken ct = default)
    {
        // No verify, register or WeChat fields are added, and the password is also sent as the
        // confirm field.
        var body = BuildLoginBody(request.Account, request.Password, null, null);
        // The third argument is allowAuthRetry, enabled here.
        var (status, resp, err) = await _cgi.PostAsync(1396, body, true, ct);
        var result = MapLoginResponse(resp, status, err);
        // Only a success that carries a session is stored; on failure any existing session stays
        // as it was.
        if (result.Success && result.Session is not null)
        {
            _store.SetCurrent(result.Session);
            // Remembering saves the password along with the account and marks it eligible for auto
            // login; when unchecked, earlier saved entries are left alone.
            if (request.RememberAccount)
            {
                _store.RememberAccount(request.Account, request.Password);
                _store.MarkAutoLoginEligible(request.Account);
            }
            StartTokenMaintenance();
        }
        return result;
    }

    /// <summary>
    /// 查询注册策略 CGI 1409：是否需要注册码 / 手机验证 / 微信。
    /// </summary>
    public async Task<RegisterPolicy> GetRegisterPolicyAsync(CancellationToken ct = default)
    {
        // Status and error are discarded. Each flag is true only when its varint field is present
        // and equals 1: field 1 is the register code, 2 is SMS and 3 is WeChat.
        var (_, resp, _) = await _cgi.PostAsync(1409, Array.Empty<byte>(), false, ct);
        var f = Proto.Parse(resp);
        return new RegisterPolicy
        {
            RequiresSms = GetVarint(f, 2) == 1,
            RequiresRegisterCode = GetVarint(f, 1) == 1,
            RequiresWx = GetVarint(f, 3) == 1,
        };
    }

    /// <summary>
    /// Registers through CGI 1404 using the login body layout plus verify code, register code and
    /// WeChat token. Unlike LoginAsync it never remembers the account, but it does store the
    /// session and start maintenance on success.
    /// </summary>
    public async Task<AuthResult> RegisterAsync(RegisterRequest request, CancellationToken ct = default)
    {
        var body = BuildLoginBody(request.Account, request.Password, request.Name, m =>
        {
            m.VerifyCode = request.VerifyCode;
            // 玩家侧注册码输入大小写不敏感，统一小写后再提交。
            m.RegisterCode = (request.RegisterCode ?? "").Trim().ToLowerInvariant();
            m.WxToken = request.WxToken;
        });
        var (status, resp, err) = await _cgi.PostAsync(1404, body, true, ct);
        var result = MapLoginResponse(resp, status, err);
        if (result.Success && result.Session is not null)
        {
            _store.SetCurrent(result.Session);
            StartTokenMaintenance();
        }
        return result;
    }

    /// <summary>发送注册验证码 CGI 1402 (type=1)。</summary>
    public async Task<AuthResult> SendRegisterSmsAsync(string phone, string password, string name, CancellationToken ct = default)
        => await SendSmsAsync(sendMsgType: 1, phone, isBinding: 0, password, name, ct);

    /// <summary>发送忘记密码验证码 CGI 1402 (type=2)。</summary>
    public async Task<AuthResult> SendForgotPasswordSmsAsync(string phone, CancellationToken ct = default)
        => await SendSmsAsync(sendMsgType: 2, phone, isBinding: 1, null, null, ct);

    /// <summary>
    /// Shared by both SMS senders. Registration passes isBinding 0 with password and name;
    /// forgot-password passes isBinding 1 with neither. Fields 4 and 5 are written only when
    /// non-empty. On failure the message comes from AuthErrorCatalog for a returned code, otherwise
    /// from the transport error.
    /// </summary>
    private async Task<AuthResult> SendSmsAsync(int sendMsgType, string phone, int isBinding, string? password, string? name, CancellationToken ct)
    {
        var parts = new List<byte[]>
        {
            Proto.FieldVarint(1, sendMsgType),
            Proto.FieldString(2, phone),
            Proto.FieldVarint(3, isBinding),
        };
        if (!string.IsNullOrEmpty(password)) parts.Add(Proto.FieldString(4, password));
        if (!string.IsNullOrEmpty(name)) parts.Add(Proto.FieldString(5, name));

        var (status, resp, err) = await _cgi.PostAsync(1402, Proto.Merge(parts.ToArray()), false, ct);
        var fields = Proto.Parse(resp);
        var code = GetVarint(fields, 1);
        // A 200 reply without field 1 fails, because a null code is not equal to 0, and then
        // reports ResultCode -1.
        var ok = status == 200 && code == 0;

        return new AuthResult
        {
            Success = ok,
            ResultCode = ok ? 0 : (int)(code ?? -1),
            Message = ok
                ? "验证码已发送"
                : code != null
                    ? AuthErrorCatalog.Format((int)code.Value)
                    : err ?? "发送失败",
        };
    }

    /// <summary>忘记密码重置 CGI 1412。</summary>
    public async Task<AuthResult> ForgotPasswordAsync(ForgotPasswordRequest request, CancellationToken ct = default)
    {
        // Mismatched passwords are rejected locally with code 12 before any request is made.
        if (request.Password != request.ConfirmPassword)
        {
            return new AuthResult
            {
                Success = false,
                ResultCode = 12,
                Message = "两次输入密码不一致",
            };
        }

        var body = Proto.Merge(
            Proto.FieldString(1, request.Account),
            Proto.FieldVarint(2, request.DataType),
            Proto.FieldString(3, request.VerifyCode),
            Proto.FieldString(4, request.Password),
            Proto.FieldString(5, request.ConfirmPassword));

        var (status, resp, err) = await _cgi.PostAsync(1412, body, false, ct);
        var fields = Proto.Parse(resp);
        var code = GetVarint(fields, 1);
        var ok = status == 200 && code == 0;

        // Unlike SendSmsAsync, a missing result code falls back to a fixed message, and the
        // transport error is not shown.
        return new AuthResult
        {
            Success = ok,
            ResultCode = ok ? 0 : (int)(code ?? -1),
            Message = ok
                ? "密码已重置"
                : code != null
                    ? AuthErrorCatalog.Format((int)code.Value)
                    : "重置失败",
        };
    }

    /// <summary>实名认证 CGI 1414。
    /// 字段：1=realIdCard 2=realName &amp; result==0 或 result==30 都算成功（30 = 已实名过）。</summary>
    public async Task<AuthResult> SubmitRealNameAsync(string realName, string realIdCard, CancellationToken ct = default)
    {
        var body = Proto.Merge(
            Proto.FieldString(1, realIdCard),
            Proto.FieldString(2, realName));

        var (status, resp, err) = await _cgi.PostAsync(1414, body, allowAuthRetry: true, ct: ct);
        var fields = Proto.Parse(resp);
        var code = GetVarint(fields, 1);
        // Code 30 also counts as success.
        var ok = status == 200 && (code == 0 || code == 30);

        if (ok && _store.Current != null)
        {
            // 服发实名通过即不再弹实名卡；NEED_NPPA 语义：0=已实名，~0(-1)=需实名
            _store.Current.NeedNppa = 0;
        }

        // On success ResultCode keeps the server code, so callers can tell 0 (just verified) from
        // 30; a success with no code is reported as 0.
        return new AuthResult
        {
            Success = ok,
            ResultCode = ok ? (int)(code ?? 0) : (int)(code ?? -1),
            Message = ok
                ? code == 30 ? AuthErrorCatalog.Format(30) : "实名认证成功"
                : code != null
                    ? AuthErrorCatalog.Format((int)code.Value)
                    : "实名失败",
        };
    }

    /// <summary>发送手机验证码 CGI 1397。
    /// 字段：1=ResetPasswordDataType_Phone(3), 2=phone(当前 session)。</summary>
    public async Task<AuthResult> SendPhoneVerifySmsAsync(CancellationToken ct = default)
    {
        // Without a session the phone is sent as an empty string rather than the call failing
        // locally.
        var phone = _store.Current?.Phone ?? "";
        var body = Proto.Merge(
            Proto.FieldVarint(1, 3),               // RESET_PASSWORD_DATATYPE_PHONE = 3
            Proto.FieldString(2, phone),
            Proto.FieldVarint(3, 0));              // IsBinding=0（绑定时发 1）
        var (status, resp, err) = await _cgi.PostAsync(1397, body, allowAuthRetry: true, ct: ct);
        var fields = Proto.Parse(resp);
        var code = GetVarint(fields, 1);
        var ok = status == 200 && code == 0;
        return new AuthResult
        {
            Success = ok,
            ResultCode = ok ? 0 : (int)(code ?? -1),
            Message = ok ? "验证码已发送" : code != null ? AuthErrorCatalog.Format((int)code.Value) : "发送失败",
        };
    }

    /// <summary>手机验证提交 CGI 1416。</summary>
    public async Task<AuthResult> SubmitPhoneVerifyAsync(string verifyCode, CancellationToken ct = default)
    {
        var body = Proto.FieldString(1, verifyCode);
        var (status, resp, err) = await _cgi.PostAsync(1416, body, allowAuthRetry: true, ct: ct);
        var fields = Proto.Parse(resp);
        var code = GetVarint(fields, 1);
        var ok = status == 200 && code == 0;
        // Updating the cached session lets PrepareSessionForGameLaunchAsync and GetStateSnapshot
        // stop treating the phone as unverified without a new login.
        if (ok && _store.Current != null)
            _store.Current.ISVerify = 1;
        return new AuthResult
        {
            Success = ok,
            ResultCode = ok ? 0 : (int)(code ?? -1),
            Message = ok ? "验证成功" : code != null ? AuthErrorCatalog.Format((int)code.Value) : "验证失败",
        };
    }

    /// <summary>生成微信扫码票据 CGI 1532。
    /// isLogin=true 标记真正的“微信登录账号”路径；false 用于在注册页获取 wxToken。</summary>
    public async Task<WxAuthSession> WxStartSessionAsync(bool isLogin, CancellationToken ct = default)
    {
        // The login path sends field 1 = 1; the registration path sends an empty body.
        var body = isLogin
            ? Proto.FieldVarint(1, 1)
            : Array.Empty<byte>();

        var (status, resp, _) = await _cgi.PostAsync(1532, body, false, ct);
        var f = Proto.Parse(resp);
        // Unlike the other calls, this one throws on failure. That includes a 200 reply missing
        // field 1, which is treated as -1.
        if (status != 200 || (GetVarint(f, 1) ?? -1) != 0)
            throw new InvalidOperationException("微信取票失败");
        // Missing token or URL fields become empty strings.
        return new WxAuthSession
        {
            Token = GetString(f, 2) ?? "",
            AuthUrl = GetString(f, 3) ?? "",
        };
    }

    /// <summary>查询扫码状态 CGI 1524。</summary>
    public async Task<WxPollResult> WxPollAsync(string token, CancellationToken ct = default)
    {
        var body = Proto.FieldString(1, token);
        var (status, resp, _) = await _cgi.PostAsync(1524, body, false, ct);
        // A non-200 status or a missing field 1 gives -1, which sets none of the flags below.
        var f = status == 200 ? GetVarint(Proto.Parse(resp), 1) ?? -1 : -1;
        // Each flag tests a different code, so at most one is true; any other code leaves them all
        // false with the generic message.
        return new WxPollResult
        {
            ResultCode = (int)f,
            IsPending = f == 82,
            IsSuccess = f == 0,
            IsAlreadyRegistered = f == 81,
            IsNotRegistered = f == 13,
            Message = f == 0 ? "OK" : "微信扫码未完成",
        };
    }

    /// <summary>微信扫码 token 登录 CGI 1396。</summary>
    public async Task<AuthResult> LoginWithWeChatAsync(string wxToken, CancellationToken ct = default)
    {
        // Sends an empty account and password with the trimmed WeChat token as field 20, plus the
        // usual device fields; nothing is remembered on success.
        var body = BuildLoginBody(string.Empty, null, null, m => m.WxToken = wxToken.Trim());
        var (status, resp, err) = await _cgi.PostAsync(1396, body, allowAuthRetry: true, ct: ct);
        var result = MapLoginResponse(resp, status, err);
        if (result.Success && result.Session is not null)
        {
            _store.SetCurrent(result.Session);
            StartTokenMaintenance();
        }
        return result;
    }

    /// <summary>
    /// 刷新当前会话的 token（CGI 1401）。
    /// </summary>
    public async Task<AuthResult> RefreshAccessTokenAsync(CancellationToken ct = default)
    {
        // The store's session object is edited in place, so a new token is seen by every later
        // reader of CurrentSession.
        var session = CurrentSession;
        if (session is null || string.IsNullOrWhiteSpace(session.Token))
        {
            return new AuthResult { Success = false, Message = "无会话" };
        }

        var body = Proto.FieldString(1, session.Token);
        // Posted with auth retry disabled; this request is itself what the OnRefreshRequested hook
        // runs.
        var (status, resp, _) = await _cgi.PostAsync(1401, body, false, ct);
        var f = Proto.Parse(resp);
        var code = GetVarint(f, 1);
        if (status == 200 && code == 0)
        {
            var newToken = GetString(f, 2);
            // A 200 reply with code 0 but no non-blank token still fails, and the old token is
            // kept.
            if (!string.IsNullOrWhiteSpace(newToken))
            {
                session.Token = newToken.Trim();
                return new AuthResult { Success = true, Message = "刷新成功" };
            }
        }
        return new AuthResult { Success = false, Message = "刷新失败" };
    }

    /// <summary>
    /// token 维护定时器 1/h。
    /// </summary>
    public void StartTokenMaintenance()
    {
        // Cancelling the previous source ends its loop, so only the latest loop keeps refreshing.
        // Each loop captures its own local cts, so replacing the field does not affect a running
        // loop's checks.
        _tokenMaintenanceCts?.Cancel();
        _tokenMaintenanceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _tokenMaintenanceCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // The first refresh comes one hour after start, not immediately. Cancelling
                    // during the wait throws OperationCanceledException, which is caught below.
                    await Task.Delay(TimeSpan.FromHours(1), cts.Token);
                    if (cts.IsCancellationRequested) break;
                    if (CurrentSession is not null)
                        await RefreshAccessTokenAsync();
                }
            }
            catch (OperationCanceledException) { }
        }, cts.Token);
    }

    /// <summary>
    /// Unlike InvalidateSession, this also forgets saved accounts and auto-login eligibility, and
    /// it raises no SessionInvalidated event.
    /// </summary>
    public void Logout()
    {
        _tokenMaintenanceCts?.Cancel();
        _tokenMaintenanceCts = null;
        _store.Clear();
        _store.ClearSavedAccounts();
        _store.ClearAutoLoginEligible();
    }

    /// <summary>
    /// 游戏启动前确认会话仍有效：需已手机验证且已实名，并刷新 token；失败则视为需要重新登录。
    /// </summary>
    public async Task<AuthSession?> PrepareSessionForGameLaunchAsync(CancellationToken ct = default)
    {
        // Returns null when any check fails: not logged in, blank token, phone unverified
        // (ISVerify 0), real name still required (NeedNppa non-zero), or a failed refresh.
        if (!IsLoggedIn)
        {
            return null;
        }
        var session = CurrentSession;
        if (session is null || string.IsNullOrWhiteSpace(session.Token))
        {
            return null;
        }
        if (session.ISVerify == 0)
        {
            return null;
        }
        if (session.NeedNppa != 0)
        {
            return null;
        }
        // A failed refresh here returns null but does not invalidate the stored session.
        var refreshed = await RefreshAccessTokenAsync(ct);
        if (!refreshed.Success)
        {
            return null;
        }
        // Re-reads the store rather than returning the local variable, so a session replaced
        // during the await is what the caller receives.
        return CurrentSession;
    }

    /// <summary>
    /// 游戏登录阶段鉴权失败时调用：立即清空会话并让 UI 退回登录界面，
    /// 避免玩家继续依赖已失效的 token 启动游戏。
    /// </summary>
    public void InvalidateSession()
    {
        _tokenMaintenanceCts?.Cancel();
        _tokenMaintenanceCts = null;
        _store.Clear();
        SessionInvalidated?.Invoke();
    }

    /// <summary>
    /// LoggedIn needs a non-blank token, not just a session object. Both Need flags are false
    /// whenever there is no usable session.
    /// </summary>
    public AuthStateSnapshot GetStateSnapshot()
    {
        var s = CurrentSession;
        var hasSession = s is not null && !string.IsNullOrWhiteSpace(s.Token);
        return new AuthStateSnapshot
        {
            LoggedIn = hasSession,
            Account = s?.Account ?? "",
            Name = s?.Name ?? "",
            HeadImgUrl = s?.HeadImgUrl ?? "",
            DisplayId = s?.DisplayId ?? "",
            Phone = s?.Phone ?? "",
            NeedRealName = hasSession && s!.NeedNppa != 0,
            NeedPhoneVerify = hasSession && s!.ISVerify == 0,
        };
    }

    public IReadOnlyList<AuthSessionStore.SavedAccount> GetSavedAccounts() => _store.GetSavedAccounts();

    /// <summary>
    /// Required fields are always written, even when empty, in the fixed order below. Verify code,
    /// register code and WeChat token are appended only when non-empty after configure has run.
    /// ConfirmPassword defaults to the password, and configure may change any builder field,
    /// including Channel and the hardware strings that otherwise stay empty.
    /// </summary>
    private byte[] BuildLoginBody(
        string account,
        string? password,
        string? name,
        Action<LoginBodyBuilder>? configure)
    {
        var pwd = password ?? "";
        var b = new LoginBodyBuilder
        {
            Account = account ?? "",
            Password = pwd,
            ConfirmPassword = pwd,
            Name = name ?? "",
        };
        configure?.Invoke(b);
        var parts = new List<byte[]>
        {
            Proto.FieldString(1, b.Account),
            Proto.FieldString(2, b.Password),
            Proto.FieldString(3, b.ConfirmPassword),
            Proto.FieldString(4, b.Name),
            Proto.FieldVarint(5, b.Channel),
            Proto.FieldString(7, _getDeviceId()),
            Proto.FieldString(8, _getMac()),
            Proto.FieldString(10, _getVersion()),
            Proto.FieldString(12, b.Gpu),
            Proto.FieldString(13, b.Cpu),
            Proto.FieldString(14, b.Memory),
            Proto.FieldString(15, b.ComputerSystem),
            Proto.FieldString(16, b.Mainboard),
            Proto.FieldVarint(18, b.Language),
            Proto.FieldString(19, _getSignature()),
        };
        if (!string.IsNullOrEmpty(b.VerifyCode))
            parts.Add(Proto.FieldString(9, b.VerifyCode));
        if (!string.IsNullOrEmpty(b.RegisterCode))
            parts.Add(Proto.FieldString(17, b.RegisterCode));
        if (!string.IsNullOrEmpty(b.WxToken))
            parts.Add(Proto.FieldString(20, b.WxToken));
        return Proto.Merge(parts.ToArray());
    }

    /// <summary>
    /// A non-200 status gives ResultCode -1 with the transport error or "HTTP status". A 200 reply
    /// whose field 1 is missing or non-zero fails with that code, with missing becoming -1. For
    /// example, status 200 with field 1 = 5 gives ResultCode 5 and the catalog text for 5.
    /// </summary>
    private AuthResult MapLoginResponse(byte[] resp, int status, string? err)
    {
        if (status != 200)
        {
            return new AuthResult
            {
                Success = false,
                Message = err ?? $"HTTP {status}",
                ResultCode = -1,
            };
        }
        var fields = Proto.Parse(resp);
        var result = GetVarint(fields, 1);
        if (result != 0)
        {
            return new AuthResult
            {
                Success = false,
                ResultCode = (int)(result ?? -1),
                Message = AuthErrorCatalog.Format((int)(result ?? -1)),
            };
        }

        // Missing strings default to empty and missing flags to 0. So an absent field 6 means no
        // real-name step is needed, while an absent field 11 leaves the phone counted as
        // unverified.
        var session = new AuthSession
        {
            Token = GetString(fields, 9) ?? "",
            Account = GetString(fields, 2) ?? "",
            Name = GetString(fields, 3) ?? "",
            HeadImgUrl = GetString(fields, 4) ?? "",
            DisplayId = GetString(fields, 5) ?? "",
            Phone = GetString(fields, 10) ?? "",
            NeedNppa = (int)(GetVarint(fields, 6) ?? 0),
            Setting = GetString(fields, 7) ?? "",
            ISVerify = (int)(GetVarint(fields, 11) ?? 0),
            ISMsg = (int)(GetVarint(fields, 12) ?? 0),
            ISWx = (int)(GetVarint(fields, 15) ?? 0),
            Language = (int)(GetVarint(fields, 14) ?? 0),
            SavedAt = DateTime.UtcNow,
        };

        return new AuthResult { Success = true, Session = session, Message = "登录成功" };
    }

    /// <summary>
    /// Returns the first wire-type-0 entry with that number and skips same-numbered entries of
    /// other wire types. The value is unboxed as ulong and then cast, so values above long.MaxValue
    /// come out negative.
    /// </summary>
    private static long? GetVarint((int fieldNo, int wireType, object val)[] f, int fieldNo)
    {
        foreach (var (no, wire, val) in f)
        {
            if (no == fieldNo && wire == 0)
                return (long)(ulong)val;
        }
        return null;
    }

    /// <summary>
    /// Returns the first wire-type-2 entry with that number, decoded as UTF-8; null when none
    /// exists.
    /// </summary>
    private static string? GetString((int fieldNo, int wireType, object val)[] f, int fieldNo)
    {
        foreach (var (no, wire, val) in f)
        {
            if (no == fieldNo && wire == 2)
                return Encoding.UTF8.GetString((byte[])val);
        }
        return null;
    }

    public void ApplyCgiUrls(string? cgiUrl)
    {
        _ = cgiUrl;
    }
}

/// <summary>
/// Mutable holder that BuildLoginBody fills with defaults and hands to the configure callback
/// before encoding.
/// </summary>
public sealed class LoginBodyBuilder
{
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
    public string Name { get; set; } = "";
    public int Channel { get; set; }
    public string VerifyCode { get; set; } = "";
    /// <summary>注册码（CGI 1404 field 17）。</summary>
    public string RegisterCode { get; set; } = "";
    public string WxToken { get; set; } = "";
    public string Gpu { get; set; } = "";
    public string Cpu { get; set; } = "";
    public string Memory { get; set; } = "";
    public string ComputerSystem { get; set; } = "";
    public string Mainboard { get; set; } = "";
    /// <summary>
    /// Language starts at 1 and is sent as field 18; Channel starts at 0 and is sent as field 5.
    /// </summary>
    public int Language { get; set; } = 1;
}

/// <summary>
/// Token and AuthUrl come from fields 2 and 3 of the CGI 1532 reply, and are empty when absent.
/// </summary>
public sealed class WxAuthSession
{
    public string Token { get; set; } = "";
    public string AuthUrl { get; set; } = "";
}

/// <summary>
/// WxPollAsync derives the four flags from ResultCode; -1 stands for a failed request or a missing
/// code.
/// </summary>
public sealed class WxPollResult
{
    public int ResultCode { get; set; }
    public bool IsPending { get; set; }
    public bool IsSuccess { get; set; }
    public bool IsAlreadyRegistered { get; set; }
    public bool IsNotRegistered { get; set; }
    public string Message { get; set; } = "";
}
