/*
 * Hand-written protobuf encoders, built on Proto, for the CPB telemetry, exception and feedback
 * request bodies. Each request type's ToBytes writes its scalar fields in field-number order and
 * merges them into one body. Each item list adds one empty length-delimited field per element, so
 * only the number of items reaches the wire. Cpb_ExceptionReq nests whole Cpb_ExceptionInfo
 * messages under field 2, and Cpb_SubmitFeedbackResp reads the result code from a response body.
 */
using RaptorLauncher.Core;

namespace RaptorLauncher.Models;

// CPB 遥测消息（CGI 1405/1407/1522/1525/1529/1530/1531/1533/1534）。字段号按 TelemetryService
// 赋值的顺序从 1 编起，列表在最后；各 *Item 无成员，每项写成列表字段号下的空嵌套消息。

public sealed class Cpb_RuntimeBeaconItem;
public sealed class Cpb_HookTraceItem;
public sealed class Cpb_NetProbeItem;
public sealed class Cpb_MemScanItem;
public sealed class Cpb_ProcSnapshotItem;
public sealed class Cpb_WinForensicsItem;
public sealed class Cpb_InputAnomalyItem;

internal static class CpbWriter
{
    /// <summary>
    /// Booleans go out as varint 1 or 0, and false is still written: field 3 false becomes 0x18
    /// 0x00.
    /// </summary>
    public static byte[] Bool(int fieldNo, bool value) => Proto.FieldVarint(fieldNo, value ? 1 : 0);

    /// <summary>
    /// Each element becomes a tag with zero length, so three items under field 6 give 0x32 0x00
    /// three times.
    /// </summary>
    public static byte[][] EmptyItems<T>(int fieldNo, List<T> items) =>
        items.Select(_ => Proto.FieldBytes(fieldNo, Array.Empty<byte>())).ToArray();
}

public sealed class Cpb_RuntimeBeaconReq
{
    public string BeaconId { get; set; } = "";
    public int BeaconVer { get; set; }
    public bool Heartbeat { get; set; }
    public long SendTs { get; set; }
    public string RuntimeEnv { get; set; } = "";
    public List<Cpb_RuntimeBeaconItem> Items { get; } = new();

    /// <summary>
    /// Empty strings and zero numbers are still encoded, so the five scalar fields always come
    /// first even when they are unset.
    /// </summary>
    public byte[] ToBytes() => Proto.Merge([
        Proto.FieldString(1, BeaconId), Proto.FieldVarint(2, BeaconVer), CpbWriter.Bool(3, Heartbeat),
        Proto.FieldVarint(4, SendTs), Proto.FieldString(5, RuntimeEnv), .. CpbWriter.EmptyItems(6, Items)]);
}

public sealed class Cpb_HookTraceReq
{
    public int SessionSeq { get; set; }
    public string ClientTag { get; set; } = "";
    public bool QuickMode { get; set; }
    public List<Cpb_HookTraceItem> Items { get; } = new();

    public byte[] ToBytes() => Proto.Merge([
        Proto.FieldVarint(1, SessionSeq), Proto.FieldString(2, ClientTag), CpbWriter.Bool(3, QuickMode),
        .. CpbWriter.EmptyItems(4, Items)]);
}

public sealed class Cpb_NetProbeReq
{
    public string ProbeId { get; set; } = "";
    public int TimeoutMs { get; set; }
    public bool UseTls { get; set; }
    public long ProbeTs { get; set; }
    public string RouteHint { get; set; } = "";
    public List<Cpb_NetProbeItem> Items { get; } = new();

    public byte[] ToBytes() => Proto.Merge([
        Proto.FieldString(1, ProbeId), Proto.FieldVarint(2, TimeoutMs), CpbWriter.Bool(3, UseTls),
        Proto.FieldVarint(4, ProbeTs), Proto.FieldString(5, RouteHint), .. CpbWriter.EmptyItems(6, Items)]);
}

public sealed class Cpb_MemScanReq
{
    public string Origin { get; set; } = "";
    public int ScanVer { get; set; }
    /// <summary>
    /// BaseAddr is a long, so a negative address is written as a ten-byte varint.
    /// </summary>
    public long BaseAddr { get; set; }
    public bool FullScan { get; set; }
    public string RegionTag { get; set; } = "";
    public int ChunkSize { get; set; }
    public List<Cpb_MemScanItem> Items { get; } = new();

    public byte[] ToBytes() => Proto.Merge([
        Proto.FieldString(1, Origin), Proto.FieldVarint(2, ScanVer), Proto.FieldVarint(3, BaseAddr),
        CpbWriter.Bool(4, FullScan), Proto.FieldString(5, RegionTag), Proto.FieldVarint(6, ChunkSize),
        .. CpbWriter.EmptyItems(7, Items)]);
}

public sealed class Cpb_ProcSnapshotReq
{
    public long SnapshotTs { get; set; }
    public List<Cpb_ProcSnapshotItem> Items { get; } = new();

    /// <summary>
    /// With no items, the body is just the timestamp field.
    /// </summary>
    public byte[] ToBytes() => Proto.Merge([Proto.FieldVarint(1, SnapshotTs), .. CpbWriter.EmptyItems(2, Items)]);
}

public sealed class Cpb_WinForensicsReq
{
    public string DesktopId { get; set; } = "";
    public int ScreenW { get; set; }
    public bool TopMostOnly { get; set; }
    public List<Cpb_WinForensicsItem> Items { get; } = new();

    public byte[] ToBytes() => Proto.Merge([
        Proto.FieldString(1, DesktopId), Proto.FieldVarint(2, ScreenW), CpbWriter.Bool(3, TopMostOnly),
        .. CpbWriter.EmptyItems(4, Items)]);
}

public sealed class Cpb_InputAnomalyReq
{
    public List<Cpb_InputAnomalyItem> Items { get; } = new();

    /// <summary>
    /// With no items, the body is an empty byte array.
    /// </summary>
    public byte[] ToBytes() => Proto.Merge(CpbWriter.EmptyItems(1, Items));
}

public sealed class Cpb_ExceptionInfo
{
    public string Cer { get; set; } = "";
    public int Serial { get; set; }
    public string Module { get; set; } = "";
    public int Confidence { get; set; }
    public string Evidence { get; set; } = "";

    public byte[] ToBytes() => Proto.Merge(
        Proto.FieldString(1, Cer), Proto.FieldVarint(2, Serial), Proto.FieldString(3, Module),
        Proto.FieldVarint(4, Confidence), Proto.FieldString(5, Evidence));
}

public sealed class Cpb_ExceptionReq
{
    public string Comment { get; set; } = "";
    public List<Cpb_ExceptionInfo> List { get; } = new();

    /// <summary>
    /// Each entry is encoded first and then wrapped as length-delimited field 2, so the body holds
    /// the comment followed by one nested message per entry.
    /// </summary>
    public byte[] ToBytes() => Proto.Merge([
        Proto.FieldString(1, Comment), .. List.Select(i => Proto.FieldBytes(2, i.ToBytes()))]);
}

public sealed class Cpb_SubmitFeedbackReq
{
    public string Feedback { get; set; } = "";
    public string Server { get; set; } = "";

    public byte[] ToBytes() => Proto.Merge(Proto.FieldString(1, Feedback), Proto.FieldString(2, Server));
}

public static class Cpb_SubmitFeedbackResp
{
    /// <summary>
    /// Returns the first varint field 1. It returns null when there is no such field, when the body
    /// is null, or when parsing stops before that field. A result of 0 is a real value, distinct
    /// from null.
    /// </summary>
    public static int? ParseResult(byte[] body)
    {
        foreach (var (fieldNo, wireType, val) in Proto.Parse(body))
        {
            if (fieldNo == 1 && wireType == 0)
                return (int)(ulong)val;
        }
        return null;
    }
}
