namespace Harbor.Agent.Sdk;

/// <summary>Args to <see cref="IAgentHandler.OnCheckPermissionAsync"/> when the
/// hub asks this client's participant whether some identity holds a permission.</summary>
public sealed record CheckPermissionRequest(
    string Perm,
    /// <summary>"user" or "agent".</summary>
    string SubjectKind,
    /// <summary>Present when <see cref="SubjectKind"/> is "user".</summary>
    string? UserId = null,
    /// <summary>Present when <see cref="SubjectKind"/> is "agent".</summary>
    string? SourceAgentId = null,
    string? SourceAgentName = null)
{
    /// <summary>
    /// Comparison ignores case, so "USER" counts as a user; any other value, including null, reads
    /// as not a user.
    /// </summary>
    public bool IsUser => string.Equals(SubjectKind, "user", StringComparison.OrdinalIgnoreCase);
}

public sealed record CheckPermissionResult(
    bool Allow,
    /// <summary>Client cache hint for the hub; 0 = do not cache this answer.</summary>
    int CacheSeconds = 0)
{
    /// <summary>
    /// Both shared results keep CacheSeconds at 0, telling the hub not to cache the answer.
    /// </summary>
    public static readonly CheckPermissionResult AllowOnce = new(true);
    public static readonly CheckPermissionResult DenyOnce = new(false);
}
