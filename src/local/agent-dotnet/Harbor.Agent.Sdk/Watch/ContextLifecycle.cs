namespace Harbor.Agent.Sdk;

/// <summary>Client-facing context lifecycle event derived from context.changed /
/// context.closed topic payloads.</summary>
/// <param name="Event">"participant.joined", "participant.left", or
/// "context.closed".</param>
public sealed record ContextLifecycle(
    string ContextId,
    string Event,
    string? ParticipantId,
    string? ParticipantKind,
    bool IsSelf,
    string? Reason);

/// <summary>Contexts to resync after a restart.</summary>
public sealed record ResyncContexts(
    IReadOnlyList<ResyncContextItem> Contexts);
