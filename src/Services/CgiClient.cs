/*
 * Posts binary bodies to a rotating list of gateway URLs, with the route number in a CID header
 * and the current access token in an AccessToken header. PostAsync reads the token through the
 * supplied getter and passes it to PostInternalAsync. That method walks the gateways starting from
 * the last good one, fails over on 5xx or network errors and retries once after a token refresh on
 * 498. It calls the invalidation callback on 499 or 404. SendOnceAsync performs one HTTP exchange
 * and turns transport failures into status 0.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

public sealed class CgiSessionInvalidatedException : Exception
{
    public CgiSessionInvalidatedException(string message) : base(message) { }
}

/// <summary>
/// CGI 通信客户端。
/// 协议：POST + Content-Type: application/octet-stream；
///        HTTP Header 字段 CID 标识路由；AccessToken 在请求头认证。
/// 自动处理 AccessToken 过期：当服务端返回 498 时会自动用 RefreshToken 刷新并重试一次。
/// </summary>
public sealed class CgiClient
{
    private readonly HttpClient _http;
    private readonly string[] _urls;
    private readonly Func<string?> _getAccessToken;
    /// <summary>
    /// Not readonly, so OnSessionInvalidatedInternal can swap the handler after construction.
    /// </summary>
    private Action _onSessionInvalidated;
    /// <summary>
    /// Index of the gateway to try first; it is reduced modulo the URL count wherever it is read.
    /// </summary>
    private int _activeUrlIndex;

    public CgiClient(HttpClient http, string[] urls, Func<string?> getAccessToken, Action onSessionInvalidated)
    {
        _http = http;
        // An empty array is replaced by one default gateway, which keeps the modulo arithmetic
        // from dividing by zero.
        _urls = urls.Length > 0 ? urls : new[] { "https://gateway.example" };
        _getAccessToken = getAccessToken;
        _onSessionInvalidated = onSessionInvalidated;
    }

    public Action OnSessionInvalidatedInternal
    {
        get => _onSessionInvalidated;
        set => _onSessionInvalidated = value;
    }

    public string? ActiveUrl => _urls[_activeUrlIndex % _urls.Length];

    public async Task<(int status, byte[] raw, string? reason)> PostAsync(int cid, byte[] body, bool allowAuthRetry = true, CancellationToken ct = default)
    {
        var token = _getAccessToken();
        return await PostInternalAsync(cid, body, token, allowAuthRetry, false, ct);
    }

    private async Task<(int status, byte[] raw, string? reason)> PostInternalAsync(int cid, byte[] body, string? accessToken, bool allowAuthRetry, bool authRetried, CancellationToken ct)
    {
        var startIndex = _activeUrlIndex % _urls.Length;
        for (var i = 0; i < _urls.Length; i++)
        {
            var idx = (startIndex + i) % _urls.Length;
            var url = _urls[idx];

            var (status, resp, reason) = await SendOnceAsync(url, cid, body, accessToken, ct);

            // 498: AccessToken 过期 → 用 RefreshToken 自动刷新并重试一次
            if (status == 498 && allowAuthRetry && !authRetried && !string.IsNullOrWhiteSpace(accessToken) && cid != 1401)
            {
                // A refresh is skipped for CID 1401 and for requests sent without a token. The
                // retry reads the token again through the getter, so the refresh handler must
                // update whatever that getter returns.
                if (await TryRefreshAndSetTokenAsync(ct))
                {
                    // 用新 token 重试一次（authRetried=true 防止无限递归）
                    return await PostInternalAsync(cid, body, _getAccessToken(), allowAuthRetry, authRetried: true, ct);
                }
                // No other gateway is tried after a failed refresh; the body of the 498 response
                // is passed back.
                return (498, resp, "AccessToken 过期且刷新失败");
            }

            // 499 and 404 end the request at once, without failover, after the invalidation
            // callback runs.
            if (status == 499)
            {
                _onSessionInvalidated();
                return (status, resp, "会话已失效（RefreshToken 过期）");
            }

            if (status == 404)
            {
                _onSessionInvalidated();
                return (status, resp, "访问被拦截（黑洞）");
            }

            // Moving past a failing gateway also moves the starting point for later calls. With
            // three URLs and a start at index 1, failures at 1 and 2 leave the index at 0, and if
            // 0 fails too it wraps back to 1.
            if (status >= 500 || status == 0)
            {
                // 5xx 服务器错误或网络不通（status 0）：可能是某个 CGI 网关异常，尝试下一个
                _activeUrlIndex = (idx + 1) % _urls.Length;
                continue;
            }

            // Any other answer pins this gateway as the start for the next request.
            _activeUrlIndex = idx;
            return (status, resp, reason);
        }
        // Status -1 means every gateway returned 5xx or could not be reached in this pass.
        return (-1, Array.Empty<byte>(), "所有服务器均不可用");
    }

    private async Task<(int status, byte[] raw, string? reason)> SendOnceAsync(string url, int cid, byte[] body, string? accessToken, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The route number travels only in the CID header; the body is sent unchanged as
            // octet-stream.
            req.Headers.TryAddWithoutValidation("CID", cid.ToString());
            req.Headers.TryAddWithoutValidation("User-Agent", "RaptorLauncher/1.7");
            if (!string.IsNullOrWhiteSpace(accessToken))
                req.Headers.TryAddWithoutValidation("AccessToken", accessToken);

            using var resp = await _http.SendAsync(req, ct);
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // The reason is empty on any 2xx and is the server's reason phrase otherwise.
            return ((int)resp.StatusCode, bytes, resp.IsSuccessStatusCode ? "" : resp.ReasonPhrase ?? "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct is rethrown here; other exceptions, including
            // a cancellation not tied to ct, are not caught and reach the caller.
            throw;
        }
        catch (HttpRequestException ex)
        {
            // Transport failures become status 0, which PostInternalAsync treats like a 5xx and
            // fails over.
            return (0, Array.Empty<byte>(), ex.Message);
        }
    }

    private async Task<bool> TryRefreshAndSetTokenAsync(CancellationToken ct)
    {
        try
        {
            // With no handler, or if the handler throws, the refresh counts as failed and the
            // caller returns 498.
            if (OnRefreshRequested is null)
                return false;

            return await OnRefreshRequested().ConfigureAwait(false);
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The bool this returns decides whether the single 498 retry runs.
    /// </summary>
    public Func<Task<bool>>? OnRefreshRequested { get; set; }
}
