using System;
using System.Collections.Generic;

namespace Harbor.Agent.Sdk;

/// <summary>
/// Holds the source context, the participant and the messages to summarise, plus the MaxChars
/// value.
/// </summary>
public sealed record RequestSceneSummary(
    string SourceContextId,
    string ParticipantId,
    IReadOnlyList<SceneMessage> Messages,
    int MaxChars);

/// <summary>
/// Carries a summarised scene from SourceContextId and SourceParticipantId into ContextId for
/// ParticipantId. ShareId is nullable, so a restore can come without one.
/// </summary>
public sealed record RestoreScene(
    string ContextId,
    string ParticipantId,
    string SourceContextId,
    string SourceParticipantId,
    string? ShareId,
    string Summary,
    int MessageCount);

/// <summary>What Harbor currently knows about one identity-consent request.</summary>
public sealed record IdentityConsentPending(string RequestId, string Status, DateTimeOffset ExpiresAt);

/// <summary>
/// What Harbor reports back about the user's identity authorisation for one of this agent's
/// contexts (the <c>identity</c> event).
/// </summary>
public sealed record UserIdentityDecision(
    string RequestId,
    string ContextId,
    string AgentParticipantId,
    string UserId,
    string Decision,
    IReadOnlyDictionary<string, string>? Identity = null,
    string? Detail = null)
{
    /// <summary>True iff <see cref="Decision"/> is <c>granted</c>.</summary>
    public bool IsGranted => Decision == "granted";
}

/// <summary>
/// ReplyLanguage and ReplyLanguageSource default to null, so a style notice may carry no reply
/// language at all.
/// </summary>
public sealed record NotifyContextStyle(
    string ContextId,
    string PersonaCode,
    string PersonaDisplayName,
    string StyleForAgent,
    string? ReplyLanguage = null,
    string? ReplyLanguageSource = null);

/// <summary>What Harbor tells the agent about its own autostart (the <c>autostart</c> frame).</summary>
public sealed record NotifyAutostart(bool Enabled, string? Reason, DateTimeOffset HarborStartedAt);
