using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>Args to <see cref="IAgentHandler.OnInvokeProvidedToolAsync"/> when the
/// hub invokes a tool this client provided via capabilities.tools.provided[].</summary>
/// <remarks>
/// Carries <see cref="CancellationToken"/> (linked into a bounded timeout) and
/// <see cref="Deadline"/> so user handlers can observe cancellation without
/// ceremony — see <see cref="ToolInvokeWindow"/>.
/// </remarks>
public sealed record InvokeProvidedToolRequest(
    string ToolName,
    JsonElement Args,
    JsonElement InvokerInfo,
    string CallId)
{
    /// <summary>Default used when the server omits <c>timeout_sec</c>.</summary>
    public const double DefaultTimeoutSec = 15;

    /// <summary>Optional per-call response timeout in seconds (server → client).
    /// <c>null</c> means use <see cref="DefaultTimeoutSec"/>.</summary>
    public double? TimeoutSec { init; get; }

    /// <summary>Linked with the effective timeout; fires when the response window
    /// expires or the outer token is cancelled.</summary>
    [JsonIgnore]
    public CancellationToken CancellationToken { init; get; }

    /// <summary>Wall-clock deadline = <c>receivedAt + EffectiveTimeout</c>. Helpful for
    /// long-running synchronous handlers that want to bail out early.</summary>
    [JsonIgnore]
    public DateTimeOffset? Deadline { init; get; }

    /// <summary>Timeout for the local response window.</summary>
    public TimeSpan EffectiveTimeout =>
        TimeSpan.FromSeconds(TimeoutSec is > 0 ? TimeoutSec.Value : DefaultTimeoutSec);
}

/// <summary>Internal: linked cancellation + wall-clock deadline for one invoke leg.</summary>
internal sealed class ToolInvokeWindow : IDisposable
{
    private readonly CancellationTokenSource _cts;
    public InvokeProvidedToolRequest Request { get; }

    public ToolInvokeWindow(
        InvokeProvidedToolRequest request,
        CancellationToken outer,
        DateTimeOffset? now = null)
    {
        // Zero, negative or missing TimeoutSec falls back to 15 seconds, e.g. TimeoutSec 0 gives a
        // 15-second window.
        var timeout = request.EffectiveTimeout;
        // Linked, so cancelling the outer token also cancels the handler's token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        _cts.CancelAfter(timeout);
        // The deadline uses the same timeout as CancelAfter, so the token and Deadline expire
        // together; the caller's own request keeps its original token.
        Request = request with
        {
            CancellationToken = _cts.Token,
            Deadline = (now ?? DateTimeOffset.UtcNow) + timeout,
        };
    }

    public void Dispose()
    {
        // Cancel before disposing, so code still holding the token sees the window end.
        _cts.Cancel();
        _cts.Dispose();
    }
}
