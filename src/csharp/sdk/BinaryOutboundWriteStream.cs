using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>
/// The write-only stream of <see cref="Files.OpenWriteStreamAsync"/>: writes go out as binary frames of
/// at most <see cref="BinaryFrame.MaxChunk"/> bytes; disposing sends the eof frame and awaits Harbor's
/// ack, so a refused write surfaces as its <see cref="HarborAgentException"/>.
/// </summary>
internal sealed class BinaryOutboundWriteStream(
    AgentConnection conn, Guid streamId, Task<JsonElement> sendBegin, StreamActivity activity)
    : WriteOnlyStream, IAbortableWriteStream
{
    private uint _seq;

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Closed, this);
        for (var offset = 0; offset < buffer.Length; offset += BinaryFrame.MaxChunk)
        {
            var piece = buffer.Slice(offset, Math.Min(BinaryFrame.MaxChunk, buffer.Length - offset));
            await conn.SendBinaryAsync(streamId, _seq++, 0, piece, ct).ConfigureAwait(false);
            activity.Touch();
        }
    }

    /// <summary>Abandons the upload: sends an abort frame instead of eof.</summary>
    public async ValueTask AbortAsync()
    {
        if (TryClaimClose()) await CloseAsync(BinaryFrame.Abort).ConfigureAwait(false);
    }

    protected override ValueTask CloseOnceAsync() => CloseAsync(BinaryFrame.Eof);

    private async ValueTask CloseAsync(byte flags)
    {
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
