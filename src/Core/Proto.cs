/*
 * Encodes and decodes the protobuf wire format by hand for CGI message bodies. FieldVarint,
 * FieldString and FieldBytes each return one complete field, tag plus value, and Merge joins such
 * fields in the given order into a body. Parse walks a body field by field with TryReadVarint. It
 * returns what it read before the first malformed, truncated or unsupported field, so callers must
 * accept partial results.
 */
using System.Buffers.Binary;
using System.Text;

namespace RaptorLauncher.Core;

/// <summary>
/// CGI 消息体使用的 protobuf 线格式：只做字段级的编码与解析，不依赖生成代码。
/// </summary>
public static class Proto
{
    /// <summary>
    /// 逐字段解析：wire 0 → ulong，1 → ulong，2 → byte[]，5 → uint。
    /// 遇到畸形、截断或 group(3/4) 字段即停止，返回已读出的部分。
    /// </summary>
    public static (int fieldNo, int wireType, object val)[] Parse(byte[]? data)
    {
        var fields = new List<(int, int, object)>();
        if (data is null) return fields.ToArray();
        var pos = 0;
        while (pos < data.Length)
        {
            if (!TryReadVarint(data, ref pos, out var tag)) break;
            // The tag keeps the field number above the low three wire-type bits, so tag 0x12 gives
            // field 2, wire type 2.
            var fieldNo = (int)(tag >> 3);
            var wireType = (int)(tag & 7);
            // Parsing ends at field number zero, or at a tag whose high bits turn into a
            // non-positive int.
            if (fieldNo <= 0) break;
            object val;
            if (wireType == 0)
            {
                if (!TryReadVarint(data, ref pos, out var v)) break;
                val = v;
            }
            else if (wireType == 1)
            {
                if (data.Length - pos < 8) break;
                val = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(pos, 8));
                pos += 8;
            }
            else if (wireType == 2)
            {
                // The declared length is checked as a ulong before any int cast, so a huge length
                // stops parsing instead of overflowing the slice.
                if (!TryReadVarint(data, ref pos, out var len) || len > (ulong)(data.Length - pos)) break;
                val = data.AsSpan(pos, (int)len).ToArray();
                pos += (int)len;
            }
            else if (wireType == 5)
            {
                if (data.Length - pos < 4) break;
                val = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos, 4));
                pos += 4;
            }
            else
            {
                break;
            }
            fields.Add((fieldNo, wireType, val));
        }
        return fields.ToArray();
    }

    /// <summary>负数按 64 位补码写成 10 字节 varint。</summary>
    public static byte[] FieldVarint(int fieldNo, long value)
    {
        var buf = new List<byte>(12);
        // The field number is shifted into tag position, and the zero low bits mark wire type 0,
        // so field 3 gives tag byte 0x18.
        WriteVarint(buf, (ulong)(uint)(fieldNo << 3));
        WriteVarint(buf, (ulong)value);
        return buf.ToArray();
    }

    public static byte[] FieldString(int fieldNo, string? value) =>
        FieldBytes(fieldNo, Encoding.UTF8.GetBytes(value ?? ""));

    public static byte[] FieldBytes(int fieldNo, byte[] value)
    {
        var buf = new List<byte>(value.Length + 8);
        // The low bits are set to 2, the length-delimited wire type, so field 1 gives tag byte
        // 0x0A, followed by the byte count.
        WriteVarint(buf, (ulong)(uint)((fieldNo << 3) | 2));
        WriteVarint(buf, (ulong)value.Length);
        buf.AddRange(value);
        return buf.ToArray();
    }

    public static byte[] Merge(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var p in parts)
        {
            Buffer.BlockCopy(p, 0, result, offset, p.Length);
            offset += p.Length;
        }
        return result;
    }

    private static void WriteVarint(List<byte> buf, ulong value)
    {
        // Writes seven bits at a time, least significant first, with the high bit set on every
        // byte but the last, so 300 becomes 0xAC 0x02.
        while (value >= 0x80)
        {
            buf.Add((byte)(value | 0x80));
            value >>= 7;
        }
        buf.Add((byte)value);
    }

    private static bool TryReadVarint(byte[] data, ref int pos, out ulong value)
    {
        value = 0;
        // Reads at most ten bytes, at shifts 0 to 63. Running out of input, or a tenth byte that
        // still has the continuation bit, returns false, and pos is left past the bytes consumed.
        for (var shift = 0; shift < 64 && pos < data.Length; shift += 7)
        {
            var b = data[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return true;
        }
        return false;
    }
}
