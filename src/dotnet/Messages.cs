/*
 * Declares immutable positional records for context state, change notifications and scene
 * messages; records compare by value, and trailing optional parameters fill defaults when omitted.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>
/// Unless given, a context counts as not secret, has no reply language and has LLM silence "off".
/// </summary>
public sealed record ResyncContextItem(
    string ContextId,
    string Title,
    string Status,
    bool ContextLlmEnabled,
    string LastActivityAt,
    bool Secret = false,
    string? ReplyLanguage = null,
    string? ReplyLanguageSource = null,
    string LlmSilence = "off");

public sealed record NotifyContextSecrecy(
    string ContextId,
    bool Secret,
    DateTimeOffset ChangedAt,
    string? Reason = null);

public sealed record NotifyLlmSilence(
    string ContextId,
    string LlmSilence,
    string? ChangedAt = null);

public sealed record NotifyParticipantRead(
    string ContextId,
    string ParticipantId,
    string UserId,
    long LastSeenSeq,
    string? LastSeenMessageId = null,
    string? ReadAt = null);

/// <summary>
/// Contents is a JsonElement, so it can hold any JSON value without a fixed shape.
/// </summary>
public sealed record SceneMessage(
    string MessageId,
    long Seq,
    string SenderParticipantId,
    string SenderKind,
    string SenderDisplayName,
    string Role,
    string Timestamp,
    JsonElement Contents);
