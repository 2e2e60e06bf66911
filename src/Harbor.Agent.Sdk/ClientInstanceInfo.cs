using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>A low-level per-WebSocket instance + its advertised tools (Harbor §6 / §11.5).</summary>
public sealed record ClientInstanceInfo(
    string InstanceId,
    bool Online,
    bool IsActive,
    DateTimeOffset? LastActiveAt,
    string? ClientType,
    string? ClientVersion,
    JsonElement Properties,
    IReadOnlyList<string> ToolNames,
    DateTimeOffset? LastSeenAt);
