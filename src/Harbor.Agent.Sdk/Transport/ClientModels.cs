using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>A people-directory workspace member ({id, displayName}).</summary>
public sealed record UserInfo(string Id, string DisplayName);

/// <summary>An agent-directory record ({agentId, displayName, description,
/// capabilities, isInvitable, isMentionable, source}).</summary>
public sealed record AgentInfo(
    string AgentId,
    string DisplayName,
    string Description,
    IReadOnlyList<string> Capabilities,
    bool IsInvitable,
    bool IsMentionable,
    string Source);

/// <summary>A department-tree node ({deptId, name, childDeptCount}).</summary>
public sealed record Department(string DeptId, string Name, int ChildDeptCount);

/// <summary>A resolved name ({kind, id, displayName, found, info}).</summary>
public sealed record ResolvedName(
    string Kind,
    string? Id,
    string? DisplayName,
    bool Found,
    JsonElement? Info);

/// <summary>Per-agent secrecy capability.</summary>
public sealed record AgentSecrecySupport(string AgentId, bool SecretAllowed);

/// <summary>Secrecy capability bundle: tools[] and agents[].</summary>
public sealed record SecrecySupportResult(
    IReadOnlyList<ToolSecrecySupport> Tools,
    IReadOnlyList<AgentSecrecySupport> Agents);

/// <summary>One sparse embedding row. Values[k] is the weighting for the
/// token at Indices[k].</summary>
public sealed record SparseVector(uint[] Indices, float[] Values);
