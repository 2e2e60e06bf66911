using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>Wire shape returned by <c>GET /instance</c>. Mirrors the server's
/// <c>serializeInstance</c> output.</summary>
public sealed record InstanceInfo(
    string ParticipantId,
    string? InstanceLabel = null,
    string? Nickname = null,
    string? RoutingNote = null,
    DateTimeOffset JoinedAt = default);

/// <summary>Wire shape returned by <c>GET /sessions/{key}/messages/{messageId}</c>.
/// <c>Contents</c> is an arbitrary JSON value and
/// is kept as a <see cref="JsonElement"/>.</summary>
public sealed record MessageView(
    string MessageId,
    long Seq,
    long ChangeSeq,
    string? SenderParticipantId,
    string Role,
    JsonElement Contents,
    JsonElement? Metadata,
    string Timestamp,
    string? ReplyToMessageId,
    long? ReplyToSeq,
    string? RecalledAt,
    IReadOnlyList<string> MentionedParticipantIds);

/// <summary>One entry in <c>GET /info</c>'s <c>AvailableModels</c>.</summary>
/// <param name="ModelName">Canonical key, e.g. "glm-5.1", "deepseek-chat".</param>
/// <param name="HarborName">Family — <c>"anthropic"</c>, <c>"openai-chat"</c>,
/// <c>"openai-responses"</c>, <c>"gemini"</c>.</param>
/// <param name="Description">Human-readable description.</param>
/// <param name="Frontable">Whether the model appears in /set-model completions.</param>
/// <param name="Multimodal">Whether the model accepts non-text content parts (images,
/// audio, files, etc).</param>
/// <param name="SupportsThinking">Whether the model exposes a thinking-level enum.</param>
/// <param name="ThinkingLevels">Closed list of valid stringified levels for this model.</param>
/// <param name="Local">Local route: no remote API key.</param>
/// <param name="InputTokenLimit">Input-token cap honored by the server's context packer.</param>
/// <param name="TargetCompressTokens">Soft target the packer aims at when compressing old session messages.</param>
/// <param name="ForEmbedding">Whether this model is an embedding model.</param>
public sealed record ModelInfo(
    string ModelName,
    string HarborName,
    string Description,
    bool Frontable,
    bool Multimodal,
    bool SupportsThinking,
    IReadOnlyList<string> ThinkingLevels,
    bool Local,
    int InputTokenLimit,
    int? TargetCompressTokens,
    bool ForEmbedding = false)
{
    /// <summary>Pricing rates; null when no rates are configured.</summary>
    public ModelRates? Rates { get; init; }

    /// <summary>Whether this model is registered in the server's secret-aware provider registry.</summary>
    public bool SecretAllowed { get; init; }
}
