namespace Harbor.Agent.Sdk;

/// <summary>
/// Cap levels for the budget.pressure event. Mirror the harbor.server
/// budget module's tier semantics; agent code reads these to
/// gracefully wind down expensive work.
/// </summary>
public static class BudgetLevels
{
    /// <summary>Below 50% of cap — no pressure, full speed.</summary>
    public const string Ok = "ok";

    /// <summary>≥ 50% but &lt; 80%. Advisory.</summary>
    public const string Warning = "warning";

    /// <summary>≥ 80% but &lt; 100%. Advisory — heavy ops SHOULD climb down to cheap models or skip.</summary>
    public const string Critical = "critical";

    /// <summary>
    /// ≥ 100% — workspace at/over its daily cap. Agents SHOULD refuse new spend, sub-task work, and surface a "budget frozen" notice.
    /// Tool dispatches against this workspace also 402 until UTC midnight reset.
    /// </summary>
    public const string Frozen = "frozen";
}

/// <summary>
/// Outcomes on budget.delegation.proposal.<c>outcome</c>. Audit signal for the responder side.
/// </summary>
public static class BudgetOutcomes
{
    /// <summary>
    /// Outcome strings are compared exactly on the wire. OwnerOffline uses an underscore, while
    /// most other SDK constants use hyphens, so keep each spelling as it stands.
    /// </summary>
    public const string Approved = "approved";

    /// <summary>Owner declined.</summary>
    public const string Rejected = "rejected";

    /// <summary>Owner's spare allowance can't cover the estimate; harbor doesn't expose enough info for the agent to retry sensibly.</summary>
    public const string Insufficient = "insufficient";

    /// <summary>Nobody on the workspace had an open response flow when the proposal was published.</summary>
    public const string OwnerOffline = "owner_offline";
}
