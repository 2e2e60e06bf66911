namespace Harbor.Agent.Sdk;

/// <param name="Kind">
/// Notification category, e.g. "proposal_apply_requests",
/// "agent_invoke_callbacks", "orchestration" or "context_lifecycle".
/// </param>
public sealed record PendingNotification(
    string DeliveryId,
    string ContextId,
    string Kind,
    string? ProposalId,
    string PayloadJson,
    string? ProposedBy = null);
