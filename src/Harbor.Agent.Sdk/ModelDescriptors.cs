/*
 * Records describing model pricing rates, token usage reported with a response, and what rerank
 * models, embedding models and tools support, including whether secrets may be sent to them.
 * ModelUsage.Read pulls the "usage" object out of a JSON payload.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

public sealed record ModelRates(
    decimal? InputRate = null,
    decimal? OutputRate = null,
    decimal? CachedRate = null,
    decimal? CacheWriteRate = null,
    decimal? LowPriRatio = null);

public sealed record ModelUsage(
    long? Input = null,
    long? Output = null,
    long? Cached = null,
    long? CacheWrite = null,
    long? Reasoning = null,
    long? NumCached = null,
    long? Charged = null,
    string? Queue = null,
    bool? Estimated = null,
    string? ModelRef = null,
    bool? Local = null)
{
    /// <summary>
    /// Prefers Cached and falls back to NumCached, so Cached null with NumCached 12 yields 12.
    /// </summary>
    public long? AnyCached => Cached ?? NumCached;

    internal static ModelUsage? Read(JsonElement payload)
    {
        // Yields null when the payload is not an object, has no "usage" property, or usage is not
        // an object, such as "usage": null.
        if (payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("usage", out var usage) &&
            usage.ValueKind == JsonValueKind.Object)
        {
            // Uses the shared Wire.Json options, so wire field names follow those settings.
            return JsonSerializer.Deserialize<ModelUsage>(usage, Wire.Json);
        }
        return null;
    }
}

public sealed record RerankModelInfo(
    string ModelRef,
    int MaxInputTokens,
    bool Local)
{
    public string? Name { get; init; }

    public string? Description { get; init; }

    public bool SecretAllowed { get; init; }
}

public sealed record EmbeddingModelInfo(
    string ModelRef,
    string Name,
    int MaxInputTokens,
    int Dimension,
    bool Local,
    string Kind = "dense")
{
    public bool SecretAllowed { get; init; }
}

public sealed record ToolSecrecySupport(
    string ToolId,
    bool SecretAllowed);
