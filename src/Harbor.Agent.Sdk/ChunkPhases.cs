namespace Harbor.Agent.Sdk;

/// <summary>
/// Phase discriminators on <see
/// cref="AgentClient.StreamInvokeModelAsync"/> per-chunk events.
/// Three values, matching pi-ai SDK's <c>event.type</c> union and Harbor's
/// chat.message.chunk wire shape. Know the current state — not
/// wonder whether a silent gap is reasoning, tool pause, or stuck.
///
/// <para>Callers that want first-token latency filter on
/// <see cref="Text"/> — reasoning tokens are slow (10–30s of thinking)
/// and shouldn't pollute the latency signal.</para>
/// </summary>
public static class ChunkPhases
{
    /// <summary>User-facing prose. Only phase worth accumulating into a reply bubble.</summary>
    public const string Text = "text";

    /// <summary>
    /// Model's internal thinking. Observability / progress UI only —
    /// harbor never treats accumulated reasoning as a valid reply even when it dominates length heuristics.
    /// </summary>
    public const string Reasoning = "reasoning";

    /// <summary>
    /// Tool-use block start/end. Chunk signals "model paused to invoke
    /// a tool; its status text is your best progress signal during the
    /// pause."
    /// </summary>
    public const string Tool = "tool";
}
