using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>A normalized, provider-agnostic model result for aoe_invoke_model.</summary>
public sealed record InvokeModelResult(
    // The model's visible reply text (may be empty when the turn is all tool calls).
    string Text,
    // Normalized finish reason: stop | tool_calls | length | error | unknown.
    string Finish,
    // The model's requested tool calls in declared order (empty when none).
    IReadOnlyList<ModelToolCall> ToolCalls,
    // Opaque server correlation id.
    string? RequestId = null,
    // Token usage when the provider reports it.
    ModelUsage? Usage = null,
    // Provider-surfaced reasoning, when available; untrusted model output.
    string? Thinking = null,
    // Verifiable-provenance evidence: present ONLY when the caller
    // opted into the verifiable route AND the SAME routing agent emitted
    // aoe.model.proof.<RequestId>; null on the default invoke path.
    InvokeEvidence? Evidence = null);

/// <summary>Verifiable-provenance EVIDENCE the routing agent emitted on the
/// SAME core whose aoe.model.invoke returned the result with this
/// RequestId, already correlation-checked by the projection. EVIDENCE only:
/// it never sets GovernanceDecision/Verdict and never marks the result
/// authenticated/cryptographically proven.</summary>
public sealed record InvokeEvidence(
    // The invoke correlation id this evidence is bound to.
    string RequestId,
    // When the evidence expires (or the evidence record expiry).
    DateTimeOffset ExpiresAt,
    // Structured audit reason ("verifiable_evidence_unavailable/recorded"),
    // surfaced VERBATIM — the server assigns the real reason on a
    // verifiable miss, so the SDK never invents/normalizes it.
    string Reason)
{
    /// <summary>The evidence payload of any aoe.model.invoke.* event whose
    /// correlation it checked (verifiable route only), or null when the
    /// event carries no well-formed evidence block.</summary>
    internal static InvokeEvidence? Read(JsonElement payload)
    {
        // The object check on payload must come first, because JsonElement.TryGetProperty throws
        // on a non-object element instead of returning false. An array, string or null payload, a
        // missing "evidence" key, or an "evidence" value that isn't an object all yield null
        // rather than an exception, so this evidence stays optional on the invoke path. Only an
        // object-shaped evidence block is handed to the deserializer.
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("evidence", out var e)
            || e.ValueKind != JsonValueKind.Object)
            return null;
        // The same Wire casing the projection wrote.
        return JsonSerializer.Deserialize<InvokeEvidence>(e, Wire.Json);
    }
}

/// <summary>PROOF-TARGETED event-export pinning of one invoke correlation's
/// evidence, owned by the SAME Routing Agent identity that emitted it.
/// Pinning is NOT retention or redaction and NEVER proves authenticity: a
/// false or absent authenticity on the export means provenance lives in
/// SIDECAR evidence events, not that the invoke is unauthenticated.</summary>
public sealed record PinnedEvidence(
    // The invoke correlation id pinned.
    string RequestId,
    // Pinned NOW — exactly one sidecar event, only for evidence the routing
    // agent actually emitted.
    bool Pinned,
    // True when a pin had ALREADY succeeded for this RequestId: a repeat
    // calls the core again but writes no duplicate sidecar.
    bool AlreadyPinned,
    // The sidecar audit id, when one was written.
    long? AuditId,
    // The sidecar record's creation time, when one was written.
    DateTimeOffset? PinnedAt);
