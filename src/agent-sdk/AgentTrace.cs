namespace Harbor.Agent.Sdk;

/// <summary>
/// The trace id of the frame being handled. <see cref="AgentConnection"/> pushes it for each
/// dispatched frame, so every frame sent while handling it carries the same traceId.
/// </summary>
internal static class AgentTrace
{
    private static readonly AsyncLocal<string?> Scoped = new();

    /// <summary>The trace id in scope; null outside a dispatched frame.</summary>
    public static string? Current => Scoped.Value;

    /// <summary>Sets <paramref name="traceId"/> as current; disposing restores the previous one.</summary>
    public static IDisposable Push(string? traceId)
    {
        var previous = Scoped.Value;
        Scoped.Value = traceId;
        return new Scope(previous);
    }

    private sealed class Scope(string? previous) : IDisposable
    {
        public void Dispose() => Scoped.Value = previous;
    }
}
