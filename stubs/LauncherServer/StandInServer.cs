// Stand-in for the game's account server (CGI gateway on POST /cgi), its home-page API
// (GET /api/dinosaur/...) and its file storage (GET /storage/...), which can't be had here.
// Accounts, tokens, SMS codes and WeChat tickets live in memory; codes and tokens are random.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RaptorLauncher.Core;
using Field = (int fieldNo, int wireType, object val);

namespace LauncherServer;

public sealed class StandInServer : IDisposable
{
    private static readonly string[] HomeLists = ["news", "links", "servers", "banners"];
    private static readonly int[] TelemetryCids = [1405, 1522, 1525, 1529, 1530, 1531, 1533, 1534];

    private readonly HttpListener _listener = new();
    private readonly string _dataDir;
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = new();
    private readonly Dictionary<string, string> _smsCodes = new();
    private readonly Dictionary<string, string> _lastSmsByPhone = new();
    private readonly Dictionary<string, WxTicket> _wxTickets = new();
    private readonly Dictionary<string, string> _wxUsers = new();
    private readonly List<(int Cid, string Text)> _received = new();

    /// <param name="port">0 picks a free port.</param>
    public StandInServer(string dataDir, int port = 0)
    {
        _dataDir = Path.GetFullPath(dataDir);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    public string BaseUrl { get; }

    /// <summary>What the telemetry and feedback CIDs received, as printed.</summary>
    public IReadOnlyList<(int Cid, string Text)> Received
    {
        get { lock (_gate) return _received.ToList(); }
    }

    /// <summary>The last SMS code sent to a phone, as a player would read it on the phone.</summary>
    public string? LastSmsCode(string phone)
    {
        lock (_gate)
            return _lastSmsByPhone.GetValueOrDefault(phone);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { break; }
                _ = Task.Run(() => Serve(ctx));
            }
        });
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }

    private void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (ctx.Request.HttpMethod == "POST" && path == "/cgi")
            {
                using var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                int.TryParse(ctx.Request.Headers["CID"], out var cid);
                var (status, body) = HandleCgi(cid, ms.ToArray(), ctx.Request.Headers["AccessToken"]);
                Reply(res, status, "application/octet-stream", body);
            }
            else if (path.StartsWith("/api/dinosaur/") && HomeLists.Contains(path[14..]))
            {
                ServeFile(ctx, Path.Combine(_dataDir, "home", path[14..] + ".json"), "application/json");
            }
            else if (path.StartsWith("/storage/"))
            {
                // Patch URLs end in "@<md5>"; storage keeps the file under its plain name.
                var rel = Uri.UnescapeDataString(path[9..]);
                var at = rel.LastIndexOf('@');
                if (at > rel.LastIndexOf('/')) rel = rel[..at];
                ServeFile(ctx, Path.Combine(_dataDir, "storage", rel), Path.GetExtension(rel) switch
                {
                    ".svg" => "image/svg+xml",
                    ".html" => "text/html; charset=utf-8",
                    _ => "application/octet-stream"
                });
            }
            else if (path == "/wx/scan")
            {
                var ok = Scan(ctx.Request.QueryString["token"] ?? "", ctx.Request.QueryString["user"] ?? "");
                Reply(res, ok ? 200 : 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ok ? "扫码成功" : "二维码已失效"));
            }
            else
            {
                Reply(res, 404, "text/plain", []);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[替身] 请求失败: " + ex.Message);
            try { Reply(res, 500, "text/plain", []); } catch { }
        }
    }

    private void ServeFile(HttpListenerContext ctx, string file, string contentType)
    {
        var full = Path.GetFullPath(file);
        if (!full.StartsWith(_dataDir + Path.DirectorySeparatorChar) || !File.Exists(full))
        {
            Reply(ctx.Response, 404, "text/plain", []);
            return;
        }
        var bytes = File.ReadAllBytes(full);
        var range = ctx.Request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes=") && range.EndsWith('-')
            && long.TryParse(range[6..^1], out var from) && from < bytes.Length)
        {
            ctx.Response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
            Reply(ctx.Response, 206, contentType, bytes[(int)from..]);
            return;
        }
        Reply(ctx.Response, 200, contentType, bytes);
    }

    private static void Reply(HttpListenerResponse res, int status, string contentType, byte[] body)
    {
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body);
        res.Close();
    }

    private (int Status, byte[] Body) HandleCgi(int cid, byte[] request, string? token)
    {
        var f = Proto.Parse(request);
        lock (_gate)
        {
            if (TelemetryCids.Contains(cid))
            {
                Record(cid, f);
                return (200, []);
            }
            switch (cid)
            {
                case 1396: return (200, Login(f));
                case 1404: return (200, Register(f));
                case 1402: return (200, Result(SendSms(f)));
                case 1412: return (200, Result(ResetPassword(f)));
                case 1409: return (200, Proto.Merge(Proto.FieldVarint(1, 0), Proto.FieldVarint(2, 1), Proto.FieldVarint(3, 0)));
                case 1532: return (200, StartWxTicket(isLogin: Int(f, 1) == 1));
                case 1524: return (200, Result(PollWx(Str(f, 1))));
                case 1401: return Refresh(Str(f, 1));
            }
            if (cid is not (1414 or 1397 or 1416 or 1407))
                return (400, []);
            if (token is null || !_tokens.TryGetValue(token, out var name))
                return (499, []);
            var account = _accounts[name];
            switch (cid)
            {
                case 1414: return (200, Result(SubmitRealName(account, Str(f, 1))));
                case 1397: return (200, Result(SendPhoneVerifySms(Str(f, 2))));
                case 1416: return (200, Result(SubmitPhoneVerify(account, Str(f, 1))));
                default:
                    Record(cid, f);
                    return (200, Result(0));
            }
        }
    }

    private byte[] Login(Field[] f)
    {
        var wxToken = Str(f, 20);
        if (wxToken.Length > 0)
        {
            if (!_wxTickets.TryGetValue(wxToken, out var ticket) || ticket.User is null)
                return Result(83);
            return _wxUsers.TryGetValue(ticket.User, out var bound) ? SessionReply(_accounts[bound]) : Result(13);
        }
        if (!_accounts.TryGetValue(Str(f, 1), out var account))
            return Result(13);
        return account.Password == Str(f, 2) ? SessionReply(account) : Result(14);
    }

    /// <summary>The account is the phone number that received the registration code.</summary>
    private byte[] Register(Field[] f)
    {
        var phone = Str(f, 1);
        if (_accounts.ContainsKey(phone)) return Result(8);
        if (Str(f, 2) != Str(f, 3)) return Result(12);
        if (!_smsCodes.TryGetValue("1:" + phone, out var code) || code != Str(f, 9)) return Result(44);
        WxTicket? ticket = null;
        var wxToken = Str(f, 20);
        if (wxToken.Length > 0 && (!_wxTickets.TryGetValue(wxToken, out ticket) || ticket.User is null))
            return Result(83);
        _smsCodes.Remove("1:" + phone);
        var account = new Account(phone, Str(f, 2), Str(f, 4), (10001 + _accounts.Count).ToString());
        _accounts[phone] = account;
        if (ticket?.User is { } wxUser)
        {
            _wxUsers[wxUser] = phone;
            Console.WriteLine($"[微信] 用户 {wxUser} 绑定账号 {phone}");
        }
        Console.WriteLine($"[注册] 账号 {phone}");
        return SessionReply(account);
    }

    private int SendSms(Field[] f)
    {
        var type = Int(f, 1);
        var phone = Str(f, 2);
        if (phone.Length != 11 || !phone.All(char.IsAsciiDigit)) return 46;
        if (type == 1 && _accounts.ContainsKey(phone)) return 8;
        if (type == 2 && !_accounts.ContainsKey(phone)) return 13;
        SendCode(type, phone);
        return 0;
    }

    private int ResetPassword(Field[] f)
    {
        if (!_accounts.TryGetValue(Str(f, 1), out var account)) return 13;
        if (Str(f, 4) != Str(f, 5)) return 12;
        var key = "2:" + account.Phone;
        if (!_smsCodes.TryGetValue(key, out var code) || code != Str(f, 3)) return 44;
        _smsCodes.Remove(key);
        account.Password = Str(f, 4);
        return 0;
    }

    private static int SubmitRealName(Account account, string idCard)
    {
        if (idCard.Length != 18) return 29;
        if (account.NeedNppa == 0) return 30;
        account.NeedNppa = 0;
        return 0;
    }

    private int SendPhoneVerifySms(string phone)
    {
        if (phone.Length != 11 || !phone.All(char.IsAsciiDigit)) return 46;
        SendCode(3, phone);
        return 0;
    }

    private int SubmitPhoneVerify(Account account, string code)
    {
        var key = "3:" + account.Phone;
        if (!_smsCodes.TryGetValue(key, out var sent) || sent != code) return 44;
        _smsCodes.Remove(key);
        account.IsVerify = 1;
        return 0;
    }

    private byte[] StartWxTicket(bool isLogin)
    {
        var token = NewToken();
        var user = "wx" + RandomNumberGenerator.GetHexString(8, lowercase: true);
        _wxTickets[token] = new WxTicket(isLogin);
        var authUrl = $"{BaseUrl}wx/scan?token={token}&user={user}";
        Console.WriteLine($"[微信] 扫码地址 {authUrl}");
        return Proto.Merge(Proto.FieldVarint(1, 0), Proto.FieldString(2, token), Proto.FieldString(3, authUrl));
    }

    private bool Scan(string token, string user)
    {
        lock (_gate)
        {
            if (user.Length == 0 || !_wxTickets.TryGetValue(token, out var ticket)) return false;
            ticket.User = user;
            return true;
        }
    }

    private int PollWx(string token)
    {
        if (!_wxTickets.TryGetValue(token, out var ticket)) return 83;
        if (ticket.User is null) return 82;
        if (!_wxUsers.ContainsKey(ticket.User)) return 13;
        return ticket.IsLogin ? 0 : 81;
    }

    private (int, byte[]) Refresh(string token)
    {
        if (!_tokens.Remove(token, out var name)) return (499, []);
        var fresh = NewToken();
        _tokens[fresh] = name;
        return (200, Proto.Merge(Proto.FieldVarint(1, 0), Proto.FieldString(2, fresh)));
    }

    private byte[] SessionReply(Account a)
    {
        var token = NewToken();
        _tokens[token] = a.Name;
        return Proto.Merge(
            Proto.FieldVarint(1, 0),
            Proto.FieldString(2, a.Name),
            Proto.FieldString(3, a.Nickname),
            Proto.FieldString(4, ""),
            Proto.FieldString(5, a.DisplayId),
            Proto.FieldVarint(6, a.NeedNppa),
            Proto.FieldString(7, ""),
            Proto.FieldString(9, token),
            Proto.FieldString(10, a.Phone),
            Proto.FieldVarint(11, a.IsVerify),
            Proto.FieldVarint(12, 0),
            Proto.FieldVarint(14, 1),
            Proto.FieldVarint(15, _wxUsers.ContainsValue(a.Name) ? 1 : 0));
    }

    private void SendCode(long type, string phone)
    {
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        _smsCodes[type + ":" + phone] = code;
        _lastSmsByPhone[phone] = code;
        Console.WriteLine($"[短信] {phone} 验证码 {code}");
    }

    private void Record(int cid, Field[] f)
    {
        var text = string.Join(" ", f.Select(x => x.val is byte[] b
            ? $"{x.fieldNo}=\"{Encoding.UTF8.GetString(b)}\""
            : $"{x.fieldNo}={x.val}"));
        _received.Add((cid, text));
        Console.WriteLine($"[CID {cid}] {text}");
    }

    private static string NewToken() => RandomNumberGenerator.GetHexString(32);

    private static byte[] Result(int code) => Proto.FieldVarint(1, code);

    private static string Str(Field[] f, int no) =>
        f.Where(x => x.fieldNo == no && x.val is byte[]).Select(x => Encoding.UTF8.GetString((byte[])x.val)).FirstOrDefault() ?? "";

    private static long Int(Field[] f, int no) =>
        f.Where(x => x.fieldNo == no && x.wireType == 0).Select(x => (long)(ulong)x.val).FirstOrDefault();

    private sealed class Account(string name, string password, string nickname, string displayId)
    {
        public string Name { get; } = name;
        public string Password { get; set; } = password;
        public string Nickname { get; } = nickname;
        public string DisplayId { get; } = displayId;
        public string Phone => Name;
        public int NeedNppa { get; set; } = -1;
        public int IsVerify { get; set; }
    }

    private sealed class WxTicket(bool isLogin)
    {
        public bool IsLogin { get; } = isLogin;
        public string? User { get; set; }
    }
}
