/*
 * Plain data types for login, registration, password reset and the login state shown to the page.
 * AuthSession holds the server token and profile flags, plus the time it was saved. AuthResult
 * pairs a result code and message with an optional session. The request types carry form input,
 * and RegisterPolicy says which extra proofs registration needs.
 */
namespace RaptorLauncher.Models;

public sealed class AuthSession
{
    /// <summary>
    /// Every string member starts as an empty string rather than null, so unset values serialize
    /// and compare as empty.
    /// </summary>
    public string Token { get; set; } = "";
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public string HeadImgUrl { get; set; } = "";
    public string DisplayId { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Setting { get; set; } = "";
    /// <summary>0 = 已实名，非 0（-1）= 需实名。</summary>
    public int NeedNppa { get; set; }
    /// <summary>0 = 手机未验证。</summary>
    public int ISVerify { get; set; }
    public int ISMsg { get; set; }
    public int ISWx { get; set; }
    public int Language { get; set; }
    public DateTime SavedAt { get; set; }
}

public sealed class AuthResult
{
    /// <summary>
    /// Success and ResultCode are separate values, and nothing in this type keeps them consistent.
    /// </summary>
    public bool Success { get; set; }
    public int ResultCode { get; set; }
    public string Message { get; set; } = "";
    public AuthSession? Session { get; set; }
}

public sealed class LoginRequest
{
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    public bool RememberAccount { get; set; }
}

public sealed class RegisterRequest
{
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
    public string Name { get; set; } = "";
    public string VerifyCode { get; set; } = "";
    public string RegisterCode { get; set; } = "";
    public string WxToken { get; set; } = "";
}

public sealed class ForgotPasswordRequest
{
    public string Account { get; set; } = "";
    public string VerifyCode { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
    public int DataType { get; set; }
}

public sealed class RegisterPolicy
{
    public bool RequiresSms { get; set; }
    public bool RequiresRegisterCode { get; set; }
    public bool RequiresWx { get; set; }
}

/// <summary>
/// A flattened view of the login state with no Token member, so it carries only profile fields and
/// two boolean flags.
/// </summary>
public sealed class AuthStateSnapshot
{
    public bool LoggedIn { get; set; }
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public string HeadImgUrl { get; set; } = "";
    public string DisplayId { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool NeedRealName { get; set; }
    public bool NeedPhoneVerify { get; set; }
}
