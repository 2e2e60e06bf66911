namespace Harbor.Agent.Sdk;

/// <summary>A dry-run verdict (<see cref="DryRunVerdicts"/>); <c>cannot</c> carries error and reason.</summary>
public sealed record DryRunResult(string Verdict, string? Error = null, string? Reason = null)
{
    /// <summary>The handler does not answer dry runs.</summary>
    public static DryRunResult Unsupported { get; } = new(DryRunVerdicts.Unsupported);
}

/// <summary>An instance-resolution verdict (<see cref="ResolveVerdicts"/>): <c>existing</c> names the
/// participant, <c>new</c> may carry a label and routing note, <c>error</c> a reason and error.</summary>
public sealed record ResolveResult(
    string Verdict,
    string? ParticipantId = null,
    string? InstanceLabel = null,
    string? RoutingNote = null,
    string? Reason = null,
    string? Error = null)
{
    /// <summary>The handler does not resolve instances.</summary>
    public static ResolveResult Unsupported { get; } = new(ResolveVerdicts.Unsupported);
}
