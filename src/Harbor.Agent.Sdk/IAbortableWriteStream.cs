namespace Harbor.Agent.Sdk;

/// <summary>
/// Capability: a stream can be abandoned mid-send.
/// On .NET the analog is <c>HttpOutboundStream</c> / the typed
/// <see cref="StorageOutboundStream{THeader}"/> subclasses (silent storage
/// len frame + kill connection).
/// </summary>
public interface IAbortableWriteStream
{
    /// <summary>
    /// Abandons a send in progress instead of completing it.
    /// </summary>
    ValueTask AbortAsync();
}
