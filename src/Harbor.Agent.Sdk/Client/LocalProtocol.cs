/*
 * Declares immutable positional records for a message delivered to an agent and for its sender; a
 * DeliverMessage can carry a MessageSender, while ReferenceInfo and Contents stay raw JSON.
 */
using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>
/// Every parameter after Contents has a default, so callers may omit them; LlmSilence defaults to
/// "off".
/// </summary>
public sealed record DeliverMessage(
    string MessageRef,
    string ContextId,
    bool ContextLlmEnabled,
    string RoutingMode,
    Principal OriginatingPrincipal,
    string? Text,
    long ChangeSeq,
    JsonElement? ReferenceInfo,
    JsonElement? Contents,
    string? HostConstraintForAgent = null,
    string? ProducedByModel = null,
    string? DispatchOrigin = null,
    bool ContextSecret = false,
    bool DryRun = false,
    string? ReplyLanguage = null,
    string? ReplyLanguageSource = null,
    string? ParticipantId = null,
    string? InstanceLabel = null,
    bool ResolveInstance = false,
    IReadOnlyList<InstanceInfo>? Instances = null,
    string? OriginalUserText = null,
    string LlmSilence = "off",
    MessageSender? Sender = null);

/// <summary>
/// ParticipantId must be passed, though it may be null, whereas InstanceLabel can be omitted.
/// </summary>
public sealed record MessageSender(
    string Kind,
    string Id,
    string DisplayName,
    string? ParticipantId,
    string? InstanceLabel = null);
