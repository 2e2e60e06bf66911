using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>
/// The write-only stream of <see cref="Files.OpenWriteStreamAsync"/>: writes go out as binary frames of
/// at most <see cref="BinaryFrame.MaxChunk"/> bytes; disposing sends the eof frame and awaits Harbor's
/// ack, so a refused write surfaces as its <see cref="HarborAgentException"/>.
/// </summary>
internal sealed class BinaryOutboundWriteStream(
    AgentConnection conn, Guid streamId, Task<JsonElement> sendBegin, StreamActivity activity)
    : Stream, IAbortableWriteStream
{
    private uint _seq;
    private int _closed;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_closed != 0, this);
        for (var offset = 0; offset < buffer.Length; offset += BinaryFrame.MaxChunk)
        {
            var piece = buffer.Slice(offset, Math.Min(BinaryFrame.MaxChunk, buffer.Length - offset));
            await conn.SendBinaryAsync(streamId, _seq++, 0, piece, ct).ConfigureAwait(false);
            activity.Touch();
        }
    }

    /// <summary>Abandons the upload: sends an abort frame instead of eof.</summary>
    public ValueTask AbortAsync() => CloseAsync(BinaryFrame.Abort);

    public override async ValueTask DisposeAsync()
    {
        await CloseAsync(BinaryFrame.Eof).ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CloseAsync(BinaryFrame.Eof).AsTask().GetAwaiter().GetResult();
        base.Dispose(disposing);
    }

    private async ValueTask CloseAsync(byte flags)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        try
        {
            await conn.SendBinaryAsync(streamId, _seq++, flags, ReadOnlyMemory<byte>.Empty, CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            activity.Exit();
        }
        try { await sendBegin.ConfigureAwait(false); }
        catch (HarborAgentException) when (flags == BinaryFrame.Abort) { /* the abort was ours */ }
    }
}
