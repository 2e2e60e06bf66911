namespace Harbor.Agent.Sdk;

/// <summary>
/// Permission level a stream user can choose for an agent's behaviour
/// around missed hints (e.g. schedule runs that never completed). Two
/// consumers serialize against this vocabulary:
///
/// <list type="bullet">
///   <item>The agent runtime writes one level per <c>(stream,
///         kind)</c> binding into <c>~/dev/&lt;kind&gt;/llm-silence.json</c>
///         so two concurrently-equipped streams don't overwrite each
///         other. Per-agent general-purpose state stays at
///         <c>~/dev/llm-silence.json</c> for backwards compat.</item>
///   <item>The agent's own first-light prompt reads the stream-bound
///         file and enforces the level — silence tool calls when not
///         permitted.</item>
/// </list>
///
/// String values (not enum-int) — JSON files and LLM prompts read these
/// strings directly; avoids a lookup table.
/// </summary>
public static class LlmSilenceLevels
{
    /// <summary>Agent should message on every missed hint, no throttling.</summary>
    public const string Off = "off";

    /// <summary>Agent SHOULD message when work and a delegation missed; messages stop when where the work and/or a delegate hint also missed.
    /// Prompt-level only until the host wires downgrades for the latter case.</summary>
    public const string WorkOnly = "workOnly";

    /// <summary>
    /// Agent SHOULD message when <b>delegation/dispatch</b> was involved
    /// and missed the proactive window. Skips solo-work hints (e.g. an
    /// ordinary note.capture that didn't relay to the assistant),
    /// which the operator has explicitly opted out of narrating.
    /// </summary>
    public const string DelegateOnly = "delegateOnly";

    /// <summary>
    /// Agent must not message proactively for missed work or dispatch;
    /// throttled internally (suppressed if within the throttle window of
    /// any prior send, irrespective of seq order).
    /// </summary>
    public const string Silent = "silent";
}
