/*
 * Turns login results and failures into Chinese text shown to the user. Format maps a numeric
 * login code to a fixed message. FormatException classifies an exception by checking session
 * invalidation, cancellation, transport errors and InvalidOperationException messages in that
 * order, and falls back to one generic server message.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace RaptorLauncher.Services;

/// <summary>
/// 登录 AuthRsp.Code 对应的中文说明。
/// 未收录的状态码返回 "错误状态(N)"。
/// </summary>
public static class AuthErrorCatalog
{
    /// <summary>
    /// Codes 0 to 84, 498 and 499 have fixed texts; any other code, such as 100, yields
    /// "错误状态(100)".
    /// </summary>
    public static string Format(int loginCode) => loginCode switch
    {
        0 => "成功",
        1 => "失败",
        2 => "账户名不合法（需由英文大小写，数字，@组成）",
        3 => "账户长度不满足要求（字符长度5-20）",
        4 => "账户名包含敏感词",
        5 => "账户昵称不合法（需由中文，英文大小写，数字，@%#^&*~_组成）",
        6 => "账户昵称长度不满足要求（字符长度1-20）",
        7 => "账户昵称包含敏感词",
        8 => "账户已存在",
        9 => "账户昵称已存在",
        10 => "密码不合法（需由英文大小写，数字组成，字符长度7-19）",
        11 => "密码长度不满足要求",
        12 => "两次输入密码不一致",
        13 => "账户不存在",
        14 => "登录密码错误",
        15 => "此账号在其他地方登录被挤下线",
        16 => "版本更新需停服被下线",
        17 => "超时未进场景被下线",
        18 => "主播死亡场景被下线",
        19 => "主播关播场景被下线",
        20 => "空房间运行超时被下线",
        21 => "游戏房间被强制关闭下线",
        22 => "显示id生成失败",
        23 => "渠道错误",
        24 => "服务器调用api失败",
        25 => "游戏房间创建失败",
        26 => "上场直播关闭失败",
        27 => "真实姓名不合法（需由中文组成）",
        28 => "真实姓名长度不满足要求（字符长度2-10）",
        29 => "身份证号必须为18位",
        30 => "已nppa实名认证，请勿重复操作",
        31 => "nppa实名认证失败",
        32 => "实名认证未开放",
        33 => "实名认证配置错误",
        34 => "游戏房间重启",
        35 => "此账号已掉线或在其他地方登录被挤下线，请重新登录",
        36 => "访问token生成失败",
        37 => "刷新token生成失败",
        38 => "参数解析错误",
        39 => "登录信息为空",
        40 => "年龄不符合",
        41 => "身份证号格式不符合",
        42 => "玩家被封禁",
        43 => "两次输入密码一致",
        44 => "验证码错误",
        45 => "手机号不合法",
        46 => "手机号长度不符合 11位",
        47 => "身份证号已被使用",
        48 => "身份信息错误",
        49 => "客户端MD5不符合",
        50 => "玩家未绑定",
        51 => "玩家未校验",
        52 => "手机号已被绑定",
        53 => "该账号已绑定手机号",
        54 => "服务器名称长度错误",
        55 => "反馈长度错误",
        56 => "反馈限制",
        57 => "玩家信息为空",
        58 => "服务器不存在",
        59 => "绑定推广码超时",
        60 => "已绑定推广码",
        61 => "推广码不合法",
        62 => "游戏服务器不存在",
        63 => "邮件错误",
        64 => "没有交易可以开票",
        65 => "验证码限流",
        66 => "验证码请求频繁",
        67 => "Steam 会话票证校验失败",
        68 => "Steam 会话票证解码失败",
        69 => "Steam 会话票证解码后为空",
        70 => "Steam 会话票证未设置解密 key",
        71 => "Steam 会话票证解密失败",
        72 => "Steam 会话票证 appid 不匹配",
        73 => "Steam 会话票证无效或已过期",
        74 => "注册码错误！",
        75 => "注册码已被使用",
        76 => "本游戏禁止多开！",
        77 => "游戏数据异常！",
        78 => "微信注册未开放",
        79 => "微信配置错误",
        80 => "微信二维码申请失败",
        81 => "该微信号已被注册",
        82 => "微信扫码校验进行中",
        83 => "微信注册校验已过期，请重新扫码",
        84 => "该微信号正在其他注册流程中",
        498 => "登录令牌过期",
        499 => "会话已失效",
        _ => $"错误状态({loginCode})"
    };

    /// <summary>
    /// CGI/网络异常 → 向用户展示的中文原因。
    /// 业务码用 <see cref="Format"/>；传输层报错用服务器异常通用句（不泄露内部 URL/堆栈）。
    /// </summary>
    public const string ServerAbnormalMessage = "当前服务器异常，登录失败请重试";

    public static string FormatException(Exception ex)
    {
        // An invalidated session shows its own message, or a default re-login prompt when that
        // message is blank.
        if (ex is CgiSessionInvalidatedException inv)
            return string.IsNullOrWhiteSpace(inv.Message) ? "登录已失效，请重新登录" : inv.Message;

        // This check runs before the transport scan, so a top-level TaskCanceledException, which
        // derives from OperationCanceledException, reads as cancelled. The token test in
        // IsTransportFailure therefore only matters for inner exceptions.
        if (ex is OperationCanceledException)
            return "操作已取消";

        if (IsTransportFailure(ex))
            return ServerAbnormalMessage;

        // Messages starting with "CGI 请求失败" become the generic server message. The missing
        // Game/Cgi/Url configuration message gets a short fixed text, and any other non-blank
        // message is shown as it stands.
        if (ex is InvalidOperationException ioe)
        {
            var m = ioe.Message;
            if (string.IsNullOrWhiteSpace(m)) return "操作失败";
            if (m.StartsWith("CGI 请求失败", StringComparison.Ordinal))
                return ServerAbnormalMessage;
            if (m is "未配置 Game/Cgi/Url")
                return "请求服务器失败";
            return m;
        }

        return ServerAbnormalMessage;
    }

    private static bool IsTransportFailure(Exception ex)
    {
        // Walks the whole InnerException chain, so a network or I/O error wrapped in another
        // exception still counts as a transport failure.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is HttpRequestException or SocketException or IOException or TimeoutException)
                return true;
            // A task cancellation whose own token was not cancelled is treated as a transport
            // failure rather than a user cancellation.
            if (e is TaskCanceledException tce && !tce.CancellationToken.IsCancellationRequested)
                return true;
        }

        return false;
    }
}
