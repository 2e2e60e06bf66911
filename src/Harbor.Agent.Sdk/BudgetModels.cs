using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>Outcome of a budget request/extension (Harbor §4.7 wire shape).</summary>
[method: JsonConstructor]
public sealed record BudgetGrant(
    string Outcome,            // "approved" | "denied" | "pending"
    long? Granted,
    long? GrantedTotal,
    long? Remaining,
    string? ApproverReason = null)
{
    /// <summary>
    /// Passes a null ApproverReason. With two public constructors, the JsonConstructor attribute is
    /// what makes deserialization use the primary one.
    /// </summary>
    public BudgetGrant(string outcome, long? granted, long? grantedTotal, long? remaining)
        : this(outcome, granted, grantedTotal, remaining, null)
    {
    }

    /// <summary>
    /// Adds a four-variable deconstruction next to the generated five-variable one, leaving out
    /// ApproverReason.
    /// </summary>
    public void Deconstruct(out string outcome, out long? granted, out long? grantedTotal, out long? remaining)
    {
        outcome = Outcome;
        granted = Granted;
        grantedTotal = GrantedTotal;
        remaining = Remaining;
    }

    /// <summary>Convenience: "approved" outcome (use <see cref="Outcome"/> == "denied" to test for a refusal).</summary>
    public bool Approved => Outcome == "approved";
}

/// <summary>The session's unified budget ledger (Harbor §4.3 wire shape). Thresholds are percentages.</summary>
public sealed record BudgetState(
    long? Total,
    long Used,
    long Reserved,
    long? Remaining,
    string Level,              // "ok" | "warning" | "critical"
    bool Frozen,
    int WarnAtPercent,
    int CriticalAtPercent);
