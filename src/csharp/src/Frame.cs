using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>One protocol frame.</summary>
public sealed record Frame(
    string Type,
    string RequestId,
    JsonElement? Payload,
    string? TraceId = null);
