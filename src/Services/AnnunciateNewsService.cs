/*
 * Fetches the launcher announcement list from the CGI service and turns the response into NewsItem
 * objects. FetchNewsAsync posts a request holding LauncherFid. MapListFromBody then decodes the
 * body as a protobuf list of Info messages, sorted newest first. Only when that yields nothing and
 * the bytes start like JSON does it try the JSON shapes handled by TryParseNewsJson. Failures are
 * logged and reported as null rather than thrown, except cancellation requested by the caller.
 */
using System.Text;
using System.Text.Json;
using RaptorLauncher.Core;
using RaptorLauncher.Models;
using static RaptorLauncher.Core.Proto;

namespace RaptorLauncher.Services;

/// <summary>
/// 公告列表：优先 ProtoRsp 中 <c>repeated Info</c>，兼容 JSON 体。
/// </summary>
public sealed class AnnunciateNewsService
{
    public const long LauncherFid = 0;

    private readonly CgiClient _cgi;
    private readonly FileLogger? _log;

    public AnnunciateNewsService(CgiClient cgi, FileLogger? log = null)
    {
        _cgi = cgi;
        _log = log;
    }

    /// <summary>
    /// Returns null on a non-200 status or an unexpected exception, and a possibly empty list on
    /// success, so callers can tell a failed fetch from an empty notice board.
    /// </summary>
    public async Task<IReadOnlyList<NewsItem>?> FetchNewsAsync(CancellationToken ct = default)
    {
        try
        {
            _log?.Info($"FetchAnnunciate FID={LauncherFid}");
            var req = Merge(FieldVarint(1, LauncherFid));
            var (status, body, err) = await _cgi.PostAsync(1527, req, allowAuthRetry: true, ct)
                .ConfigureAwait(false);
            if (status != 200)
            {
                _log?.Warn($"FetchAnnunciate failed status={status} err={err}");
                return null;
            }

            var items = MapListFromBody(body);
            _log?.Info($"FetchAnnunciate ok items={items.Count}");
            return items;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log?.Warn("FetchAnnunciate failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// ProtoRsp.{1:repeated Info} — Info.{1 id,2 title,3 update_time,4 body}。
    /// 按 update_time 数值倒序（同值按 id 倒序）。
    /// 当 protobuf 取不到 Info 且响应体像 JSON 时按 JSON 解析。
    /// </summary>
    private List<NewsItem> MapListFromBody(byte[] body)
    {
        var result = ParseProtobufList(body);
        // The JSON fallback runs only when protobuf decoding produced no rows, so a non-empty
        // protobuf result is kept as is.
        if (result.Count == 0 && LooksLikeJson(body))
        {
            try
            {
                var asText = Encoding.UTF8.GetString(body);
                if (TryParseNewsJson(asText, out var items))
                    result = items;
            }
            catch (JsonException)
            {
                // 不是预期 JSON 时保留 protobuf 路径的结果
            }
        }
        return result;
    }

    private static List<NewsItem> ParseProtobufList(byte[] body)
    {
        var rows = new List<(int Id, int Update, NewsItem Item)>();
        if (body is null || body.Length == 0)
            return [];

        // Only top-level field 1 entries whose payload is a byte array are read as Info messages;
        // other fields are skipped.
        foreach (var (field, _, raw) in Proto.Parse(body))
        {
            if (field != 1) continue;
            if (raw is not byte[] infoRaw) continue;
            var item = ParseInfo(infoRaw, out var id, out var updateTime);
            if (item != null)
                rows.Add((id, updateTime, item));
        }

        // Newest first by update time, with ties broken by the higher id. For (id 5, time 100),
        // (id 7, time 100) and (id 1, time 200), the order becomes id 1, id 7, id 5.
        rows.Sort((x, y) =>
        {
            var byTime = y.Update.CompareTo(x.Update);

            if (byTime != 0) return byTime;
            return y.Id.CompareTo(x.Id);
        });

        return rows.ConvertAll(r => r.Item);
    }

    private static NewsItem? ParseInfo(byte[] msg, out int id, out int updateTime)
    {
        id = 0;
        updateTime = 0;
        var title = string.Empty;
        var body = string.Empty;

        // Each field is accepted only with its expected wire type: 0 for the numeric id and update
        // time, and 2 for the UTF-8 title and body. A missing field keeps its default of 0 or an
        // empty string, and a repeated field keeps its last value.
        foreach (var (field, wire, raw) in Proto.Parse(msg))
        {
            switch (field)
            {
                case 1 when wire == 0 && raw is ulong vid: id = (int)vid; break;
                case 2 when wire == 2 && raw is byte[] titleBytes:
                    title = Encoding.UTF8.GetString(titleBytes);
                    break;
                case 3 when wire == 0 && raw is ulong vu:
                    updateTime = (int)vu;
                    break;
                case 4 when wire == 2 && raw is byte[] bodyBytes:
                    body = Encoding.UTF8.GetString(bodyBytes);
                    break;
            }
        }

        // The key combines both numbers, so id 7 with update time 100 becomes "7_100", and the
        // same id with a different update time gives a different key.
        return new NewsItem
        {
            Id = $"{id}_{updateTime}",
            Kind = "notice",
            Title = title,
            Body = body,
            Date = FormatUpdateDate(updateTime)
        };
    }

    /// <summary>update_time 为 unix 秒，按北京时间（UTC+8）格式化为 MM/dd；非正数返回空串。</summary>
    public static string FormatUpdateDate(int updateTimeUnixSeconds)
    {
        // Zero or negative timestamps give an empty date. For example, 86400 is 1970-01-02 00:00
        // UTC, which shifts to 08:00 at UTC+8 and formats as "01/02".
        if (updateTimeUnixSeconds <= 0) return string.Empty;
        try
        {
            var dt = DateTimeOffset
                .FromUnixTimeSeconds(updateTimeUnixSeconds)
                .ToOffset(ChinaOffset);
            // Invariant culture keeps the output format the same whatever the machine's regional
            // settings.
            return dt.ToString("MM/dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static readonly TimeSpan ChinaOffset = TimeSpan.FromHours(8);

    private static bool LooksLikeJson(byte[] body)
    {
        if (body is null || body.Length == 0) return false;
        var i = 0;
        // Skips a UTF-8 byte order mark, then any bytes up to 32 (spaces, tabs, line breaks and
        // other control bytes), so the first meaningful byte decides.
        if (body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF) i = 3;
        while (i < body.Length && body[i] <= 32) i++;
        if (i >= body.Length) return false;
        var b = (char)body[i];
        return b == '{' || b == '[';
    }

    /// <summary>
    /// 支持三种根结构 — NewsResponse{news}、JSON 直数组、单条 NewsItem JSON。
    /// item 需至少含 <c>title</c> 或 <c>body</c> 之一（对齐 MapOne）。
    /// </summary>
    private static bool TryParseNewsJson(string text, out List<NewsItem> items)
    {
        items = new List<NewsItem>();
        // A leading U+FEFF left over from decoding is stripped explicitly, and the remainder is
        // trimmed again.
        var t = (text ?? string.Empty).Trim();
        if (t.Length > 0 && t[0] == '\uFEFF')
            t = t[1..].Trim();
        if (t.Length == 0) return false;

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(t);
            // Clone keeps the root usable after the JsonDocument is disposed at the end of the
            // using block.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return false;
        }

        // An array root counts as success even when no element maps, which returns an empty list.
        if (t[0] == '[')
        {
            if (root.ValueKind != JsonValueKind.Array) return false;
            foreach (var el in root.EnumerateArray())
            {
                var m = MapOne(el);
                if (m != null) items.Add(m);
            }
            return true;
        }

        if (t[0] == '{')
        {
            // Container names are tried in the order news, UI/News, items, case-insensitively; the
            // first one present as an array is used.
            if (TryGetArray(root, "news", out var arr) ||
                TryGetArray(root, "UI/News", out arr) ||
                TryGetArray(root, "items", out arr))
            {
                foreach (var el in arr.EnumerateArray())
                {
                    var m = MapOne(el);
                    if (m != null) items.Add(m);
                }
                return true;
            }

            // An object without any of those arrays is treated as a single announcement, and fails
            // unless it has a title or body.
            var singleton = MapOne(root);
            if (singleton == null) return false;
            items.Add(singleton);
            return true;
        }

        return false;
    }

    private static bool TryGetArray(JsonElement root, string name, out JsonElement arr)
    {
        // Only the first property matching case-insensitively is checked; if its value is not an
        // array, the lookup fails even when a later duplicate is an array.
        arr = default;
        if (root.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in root.EnumerateObject())
        {
            if (!string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            if (p.Value.ValueKind != JsonValueKind.Array) return false;
            arr = p.Value;
            return true;
        }
        return false;
    }

    private static NewsItem? MapOne(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var title = GetOptionalString(el, "title");
        var body = ReadBody(el);
        // Entries with neither a non-blank title nor a non-blank body are dropped; a blank title
        // with a body is kept.
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body)) return null;

        return new NewsItem
        {
            Id = GetOptionalString(el, "id") ?? string.Empty,
            Kind = GetOptionalString(el, "kind") ?? "notice",
            Title = title ?? string.Empty,
            Body = body ?? string.Empty,
            Date = GetOptionalString(el, "date") ?? string.Empty
        };
    }

    private static string? GetOptionalString(JsonElement el, string name)
    {
        foreach (var p in el.EnumerateObject())
        {
            if (!string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;
        }
        return null;
    }

    private static string? ReadBody(JsonElement el)
    {
        foreach (var p in el.EnumerateObject())
        {
            if (!string.Equals(p.Name, "body", StringComparison.OrdinalIgnoreCase)) continue;
            var v = p.Value;
            if (v.ValueKind == JsonValueKind.String) return v.GetString();
            // An array body joins its string elements with newlines and ignores everything else,
            // so ["a", 1, "b"] gives "a\nb"; an array with no strings gives null.
            if (v.ValueKind == JsonValueKind.Array)
            {
                var parts = new List<string>();
                foreach (var x in v.EnumerateArray())
                {
                    if (x.ValueKind == JsonValueKind.String)
                    {
                        var s = x.GetString();
                        if (s != null) parts.Add(s);
                    }
                }

                return parts.Count > 0 ? string.Join("\n", parts) : null;
            }

            return null;
        }

        return null;
    }
}
