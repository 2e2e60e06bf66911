using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>Config change — the harbor backend's per-provider value map for the
/// scope this agent serves at fire time.</summary>
public sealed record NotifyAgentSettings(
    IReadOnlyDictionary<string, JsonElement> Values,
    long Revision,
    DateTimeOffset UpdatedAt);
