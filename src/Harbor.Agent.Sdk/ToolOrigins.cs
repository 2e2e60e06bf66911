namespace Harbor.Agent.Sdk;

/// <summary>
/// Origin of a tool synthesized at <c>llm.session.create</c>.
///
/// <para>Controls truncation of tool invocations vs results:</para>
///
/// <list type="bullet">
///   <item>Named tools (caller-supplied) — both <c>call.arguments</c> and <c>result.text</c> truncate.</item>
///   <item><see cref="ModelSelected"/> — <c>call.arguments</c> is a bare selector, the harbor truncates the
///         dispatch result only.</item>
/// </list>
/// </summary>
public static class ToolOrigins
{
    /// <summary>Synthesized from a named tool in the session-create list.</summary>
    public const string Named = "named";

    /// <summary>
    /// Synthesized from the opaque <c>toolSelector: true</c> flag
    /// (Tool Selectors doc §3). Per doc §8.2, the two-call protocol
    /// only fires when per-session-create declarations is exactly
    /// one tool AND that tool carries the flag. An unflagged tool —
    /// or more than one tool declared — synthesizes as
    /// <see cref="Named"/> and gets one-shot dispatch.
    /// </summary>
    public const string ModelSelected = "model-selected";
}
