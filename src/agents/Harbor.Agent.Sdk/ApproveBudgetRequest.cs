namespace Harbor.Agent.Sdk;

/// <summary>A child's proposed token spend against its parent's remaining budget
/// — the API machine's approval anchor. **request_response — mandatory:** the
/// caller awaits the reply and the TAKE may not land until it does. Allocation lives
/// HERE, not in the prompt: a generation cannot grant itself budget if the allocator is
/// a machine and not the parent actor.</summary>
public sealed record ApproveBudgetRequest(
    string ChildContextId,
    string ParentContextId,
    long DeltaTokens,
    string Reason,
    long? ParentRemaining);

/// <summary>The API machine's verdict on a budget request.
/// **request_response — mandatory**: the child's TAKE blocks until the reply
/// lands. A handler that returns null — or throws — is treated by the
/// dispatcher as a DECLINE with reason "budget request declined".</summary>
public sealed record BudgetApproval(bool Approved, string? Reason = null)
{
    /// <summary>The approve case (reason optional).</summary>
    public static BudgetApproval Approve(string? reason = null) => new(true, reason);

    /// <summary>The decline case — reason is required by convention.</summary>
    public static BudgetApproval Decline(string reason) => new(false, reason);
}
