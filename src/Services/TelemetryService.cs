/*
 * Builds one request message per report kind, serializes it with ToBytes and posts it through the
 * shared CgiClient under a fixed numeric id. Every report method funnels through SendAsync, which
 * turns a non-2xx status or any exception into false plus a warning, so callers never see an
 * exception from a report. Cancellation by the caller's own token also yields false, but without a
 * log line. SubmitFeedbackAsync repeats the same handling inline because it needs the response
 * body, and returns the parsed result or null. Optional identifiers left null fall back to the
 * device id from DeviceInfoService or to an empty string.
 */
using RaptorLauncher.Core;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

/// <summary>
/// CPB 遥测上报服务（cgi_1405 / 1407 / 1522 / 1525 / 1529 / 1530 / 1531 / 1533 / 1534）。
/// HTTP 2xx 视为成功，失败经 <see cref="FileLogger"/> 落日志。
/// 上报均为 fire-and-forget 语义：失败不阻断启动器主流程。
/// </summary>
public sealed class TelemetryService
{
    private readonly CgiClient _cgi;
    private readonly FileLogger? _log;

    public TelemetryService(CgiClient cgi, FileLogger? log = null)
    {
        // A null client fails at construction, so the send paths can use _cgi without checks. A
        // null logger is allowed, and then every failure is silent because all logging goes
        // through _log?.
        _cgi = cgi ?? throw new ArgumentNullException(nameof(cgi));
        _log = log;
    }

    private static long NowSec() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Only the status and error text of the tuple from PostAsync are used and the body is
    /// discarded. Any status from 200 to 299 counts as success: 204 returns true, while 304 or 0
    /// returns false and is logged.
    /// </summary>
    private async Task<bool> SendAsync(int cid, string name, byte[] body, CancellationToken ct)
    {
        try
        {
            var (http, _, err) = await _cgi.PostAsync(cid, body, false, ct).ConfigureAwait(false);
            if (http is >= 200 and < 300)
                return true;
            _log?.Warn($"[Telemetry] {name}(cid={cid}) 上报失败 status={http} err={err}");
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            _log?.Warn($"[Telemetry] {name}(cid={cid}) 上报异常: {ex.Message}");
            return false;
        }
    }

    // ─────────────────────────────────────────────
    // 1525 运行信标上报
    // ─────────────────────────────────────────────
    public Task<bool> ReportRuntimeBeaconAsync(
        IEnumerable<Cpb_RuntimeBeaconItem>? items = null,
        bool heartbeat = false,
        string? runtimeEnv = null,
        CancellationToken ct = default)
    {
        // BeaconVer is fixed at 1 and SendTs is taken when the request is built, not when it is
        // sent. Because of ??, DeviceInfoService.Capture() only runs when no runtimeEnv is given.
        var req = new Cpb_RuntimeBeaconReq
        {
            BeaconId = DeviceInfoService.GetDeviceId(),
            BeaconVer = 1,
            Heartbeat = heartbeat,
            SendTs = NowSec(),
            RuntimeEnv = runtimeEnv ?? DeviceInfoService.Capture().ComputerSystem
        };
        // A null items argument sends a request with an empty Items list. A lazy sequence is fully
        // enumerated here, synchronously, before the send starts.
        if (items != null)
            foreach (var i in items) req.Items.Add(i);
        return SendAsync(1525, "RuntimeBeacon", req.ToBytes(), ct);
    }

    // ─────────────────────────────────────────────
    // 1531 Hook 追踪上报
    // ─────────────────────────────────────────────
    public Task<bool> ReportHookTraceAsync(
        IEnumerable<Cpb_HookTraceItem>? items = null,
        int sessionSeq = 0,
        string? clientTag = null,
        bool quickMode = false,
        CancellationToken ct = default)
    {
        // Unlike the beacon, this request carries no timestamp. ClientTag falls back to the device
        // id and SessionSeq is passed through as given, 0 by default.
        var req = new Cpb_HookTraceReq
        {
            SessionSeq = sessionSeq,
            ClientTag = clientTag ?? DeviceInfoService.GetDeviceId(),
            QuickMode = quickMode
        };
        if (items != null)
            foreach (var i in items) req.Items.Add(i);
        return SendAsync(1531, "HookTrace", req.ToBytes(), ct);
    }

    // ─────────────────────────────────────────────
    // 1522 网络探针上报
    // ─────────────────────────────────────────────
    public Task<bool> ReportNetProbeAsync(
        IEnumerable<Cpb_NetProbeItem>? items = null,
        string? probeId = null,
        int timeoutMs = 0,
        bool useTls = false,
        string? routeHint = null,
        CancellationToken ct = default)
    {
        // ProbeId falls back to the device id while RouteHint falls back to an empty string.
        // TimeoutMs and UseTls are only copied into the message and do not affect this HTTP post.
        var req = new Cpb_NetProbeReq
        {
            ProbeId = probeId ?? DeviceInfoService.GetDeviceId(),
            TimeoutMs = timeoutMs,
            UseTls = useTls,
            ProbeTs = NowSec(),
            RouteHint = routeHint ?? ""
        };
        if (items != null)
            foreach (var i in items) req.Items.Add(i);
        return SendAsync(1522, "NetProbe", req.ToBytes(), ct);
    }

    // ─────────────────────────────────────────────
    // 1533 内存扫描结果上报
    // ─────────────────────────────────────────────
    public Task<bool> ReportMemScanAsync(
        IEnumerable<Cpb_MemScanItem>? items = null,
        string? origin = null,
        int scanVer = 1,
        long baseAddr = 0,
        bool fullScan = false,
        string? regionTag = null,
        int chunkSize = 0,
        CancellationToken ct = default)
    {
        // Origin falls back to the device id and RegionTag to an empty string. The numeric fields,
        // including baseAddr, are copied through unchanged.
        var req = new Cpb_MemScanReq
        {
            Origin = origin ?? DeviceInfoService.GetDeviceId(),
            ScanVer = scanVer,
            BaseAddr = baseAddr,
            FullScan = fullScan,
            RegionTag = regionTag ?? "",
            ChunkSize = chunkSize
        };
        if (items != null)
            foreach (var i in items) req.Items.Add(i);
        return SendAsync(1533, "MemScan", req.ToBytes(), ct);
    }

    // ─────────────────────────────────────────────
    // 1534 进程快照上报
    // ─────────────────────────────────────────────
    public Task<bool> ReportProcSnapshotAsync(
        IEnumerable<Cpb_ProcSnapshotItem>? items = null,
        CancellationToken ct = default)
    {
        // The request carries only the snapshot time in Unix seconds and the items.
        var req = new Cpb_ProcSnapshotReq
        {
            SnapshotTs = NowSec()
        };
        if (items != null)
            foreach (var i in items) req.Items.Add(i);
        return SendAsync(1534, "ProcSnapshot", req.ToBytes(), ct);
    }

    // ─────────────────────────────────────────────
    // 1529 窗口取证上报
    // ─────────────────────────────────────────────
    public Task<bool> ReportWinForensicsAsync(
        IEnumerable<Cpb_WinForensicsItem>? items = null,
        string? desktopId = null,
        int screenW = 0,
        bool topMostOnly = false,
        CancellationToken ct = default)
    {
        // None of these fields falls back to the device id: DesktopId defaults to an empty string
        // and ScreenW to 0.
        var req = new Cpb_WinForensicsReq
        {
            DesktopId = desktopId ?? "",
            ScreenW = screenW,
            TopMostOnly = topMostOnly
        };
        if (items != null)
            foreach (var i in items) req.Items.Add(i);
        return SendAsync(1529, "WinForensics", req.ToBytes(), ct);
    }

    // ─────────────────────────────────────────────
    // 1530 异常输入上报
    // ─────────────────────────────────────────────
    public Task<bool> ReportInputAnomalyAsync(
        IEnumerable<Cpb_InputAnomalyItem>? items = null,
        CancellationToken ct = default)
    {
        // Apart from the items, nothing is set on the request, so an empty call sends an empty
        // message.
        var req = new Cpb_InputAnomalyReq();
        if (items != null)
            foreach (var i in items) req.Items.Add(i);
        return SendAsync(1530, "InputAnomaly", req.ToBytes(), ct);
    }

    // ─────────────────────────────────────────────
    // 1405 异常截留上报
    // ─────────────────────────────────────────────
    public Task<bool> ReportExceptionAsync(
        string message,
        string? stackTrace = null,
        string? module = null,
        CancellationToken ct = default)
    {
        // A null message becomes an empty Comment rather than throwing.
        var req = new Cpb_ExceptionReq
        {
            Comment = message ?? ""
        };
        // Each call sends exactly one exception entry, keyed by the device id, with Serial 0 and
        // Confidence 100. The stack trace, or an empty string, goes into Evidence.
        req.List.Add(new Cpb_ExceptionInfo
        {
            Cer = DeviceInfoService.GetDeviceId(),
            Serial = 0,
            Module = module ?? "",
            Confidence = 100,
            Evidence = stackTrace ?? ""
        });
        return SendAsync(1405, "Exception", req.ToBytes(), ct);
    }

    // ─────────────────────────────────────────────
    // 1407 用户反馈提交
    // ─────────────────────────────────────────────
    public async Task<int?> SubmitFeedbackAsync(
        string feedback,
        string? server = null,
        CancellationToken ct = default)
    {
        var req = new Cpb_SubmitFeedbackReq
        {
            Feedback = feedback ?? "",
            Server = server ?? ""
        };
        try
        {
            // Unlike SendAsync, the response body is kept because the result value is parsed from
            // it.
            var (http, body, err) = await _cgi.PostAsync(
                1407,
                req.ToBytes(),
                false,
                ct).ConfigureAwait(false);

            // This is the inverse of the 2xx test in SendAsync: any status outside 200–299 returns
            // null after a warning.
            if (http is < 200 or >= 300)
            {
                _log?.Warn($"[Telemetry] SubmitFeedback(cid=1407) 失败 status={http} err={err}");
                return null;
            }
            // The parsed value is returned as is, so a null here cannot be told apart from a
            // failed request.
            return Cpb_SubmitFeedbackResp.ParseResult(body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            _log?.Warn($"[Telemetry] SubmitFeedback(cid=1407) 异常: {ex.Message}");
            return null;
        }
    }
}
