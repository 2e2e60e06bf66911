using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace Harbor.Agent.Sdk;

/// <summary>The header of one binary frame.</summary>
public sealed record BinaryFrameHeader(byte Version, Guid StreamId, uint Seq, byte Flags);

/// <summary>
/// Binary WebSocket frames that carry file bytes for one stream. Layout:
/// version (1 byte, = 1), stream id (16 bytes, big-endian), seq (uint32 big-endian),
/// flags (1 byte: 1 = eof, 2 = abort), then the payload (at most <see cref="MaxChunk"/> bytes).
/// </summary>
public static class BinaryFrame
{
    public const int MaxChunk = 64 * 1024;
    public const byte CurrentVersion = 1;
    public const byte Eof = 1, Abort = 2;
    public const int HeaderLength = 1 + 16 + 4 + 1;

    public static byte[] Encode(BinaryFrameHeader header, ReadOnlySpan<byte> payload)
    {
        var bytes = new byte[HeaderLength + payload.Length];
        bytes[0] = header.Version;
        header.StreamId.TryWriteBytes(bytes.AsSpan(1, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(17, 4), header.Seq);
        bytes[21] = header.Flags;
        payload.CopyTo(bytes.AsSpan(HeaderLength));
        return bytes;
    }

    /// <summary>False when <paramref name="bytes"/> is shorter than a header or of another version.</summary>
    public static bool TryDecode(byte[] bytes, [NotNullWhen(true)] out BinaryFrameHeader? header, out int headerLength)
    {
        header = null;
        headerLength = HeaderLength;
        if (bytes.Length < HeaderLength || bytes[0] != CurrentVersion) return false;
        header = new BinaryFrameHeader(bytes[0], new Guid(bytes.AsSpan(1, 16), bigEndian: true),
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(17, 4)), bytes[21]);
        return true;
    }

    public static bool IsEof(BinaryFrameHeader header) => (header.Flags & Eof) != 0;

    public static bool IsAbort(BinaryFrameHeader header) => (header.Flags & Abort) != 0;
}
