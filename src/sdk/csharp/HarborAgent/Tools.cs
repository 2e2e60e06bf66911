using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>A tool the agent can invoke during a multi-step run.</summary>
public sealed record ToolSpec(string Name, string Description, JsonElement Parameters);

/// <summary>One tool call returned by a model to its tool loop.</summary>
public sealed record ModelToolCall(string Name, string Arguments, string CallId);
