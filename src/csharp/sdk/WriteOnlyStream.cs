namespace Harbor.Agent.Sdk;

/// <summary>
/// Base of the SDK's upload streams (<see cref="BinaryOutboundWriteStream"/>, <see cref="HttpPutStream"/>):
/// writes go through <see cref="WriteAsync(ReadOnlyMemory{byte}, CancellationToken)"/>, disposing closes the
/// upload once and surfaces its outcome.
/// </summary>
internal abstract class WriteOnlyStream : Stream
{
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

    public abstract override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default);

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    /// <summary>True once the upload is closed (or being closed).</summary>
    protected bool Closed => Volatile.Read(ref _closed) != 0;

    /// <summary>Ends the upload and awaits its outcome; runs once.</summary>
    protected abstract ValueTask CloseOnceAsync();

    /// <summary>Claims the close: true for the first caller only.</summary>
    protected bool TryClaimClose() => Interlocked.Exchange(ref _closed, 1) == 0;

    public override async ValueTask DisposeAsync()
    {
        if (TryClaimClose()) await CloseOnceAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && TryClaimClose()) CloseOnceAsync().AsTask().GetAwaiter().GetResult();
        base.Dispose(disposing);
    }
}
