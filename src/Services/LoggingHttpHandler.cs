/*
 * Wraps an inner HTTP handler so that, when a logger is supplied, each request is timed and logged
 * with its method, URL, first non-blank CID header value and outcome. Responses with status 400 or
 * above are logged as warnings and the rest as info. Exceptions are logged as errors and rethrown,
 * so callers see the same result as without the wrapper.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RaptorLauncher.Services
{
    /// <summary>
    /// 全局 HttpClientHandler 装饰器：对所有 HttpClient 的请求/响应记录日志（方法、URL、状态码、耗时、CID）。
    /// 错误（状态码>=400 或异常）写入日志且不影响主流程行为。
    /// </summary>
    public sealed class LoggingHttpHandler : DelegatingHandler
    {
        private readonly FileLogger? _log;

        /// <summary>
        /// With no inner handler given, a new HttpClientHandler becomes the inner handler.
        /// </summary>
        public LoggingHttpHandler(FileLogger? log = null) : base(new HttpClientHandler())
        {
            _log = log;
        }

        public LoggingHttpHandler(HttpMessageHandler inner, FileLogger? log = null) : base(inner)
        {
            _log = log;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // With no logger, the request passes straight through, untimed.
            if (_log == null)
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            var method = request.Method?.ToString() ?? "<null>";
            var url = request.RequestUri?.ToString() ?? "<null>";
            var cid = GetCid(request);

            var sw = Stopwatch.StartNew();
            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                sw.Stop();
                var status = (int)response.StatusCode;
                var reason = response.ReasonPhrase ?? string.Empty;
                var msg = $"HTTP {method} {url} CID={cid} -> {status} {reason} ({sw.ElapsedMilliseconds}ms)";
                if (status >= 400)
                    _log.Warn(msg);
                else
                    _log.Info(msg);
                return response;
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Cancellation exceptions also land here and are logged as errors.
                _log.Error($"HTTP {method} {url} CID={cid} 失败 ({sw.ElapsedMilliseconds}ms)", ex);
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        private static string GetCid(HttpRequestMessage request)
        {
            // For example, CID values " " then "abc" give "abc"; an absent header or only blank
            // values gives "-".
            if (request.Headers != null && request.Headers.TryGetValues("CID", out var values))
            {
                foreach (var v in values)
                {
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            return "-";
        }
    }
}
