namespace Harbor.Agent.Sdk;

/// <summary>
/// Wire-standardized error codes for <see cref="StorageException.Code"/> across the fabric services.
///
/// <para>Wire format on reads (per the storage service wire protocol v2):
/// <c>{"error": {"code": "&lt;code&gt;", "message": "...", "detail": {...}}}</c>.
/// On writes (NEW_WRITE): <c>{"error": "&lt;message&gt;"}</c> only.</para>
/// </summary>
/// <remarks>
/// Consumers should treat unknown codes as "<see cref="Internal"/>" — clients
/// can't enumerate beyond what's listed here without coordination across the
/// fabric release.
/// </remarks>
public static class StorageErrorCodes
{
    /// <summary>Requested tribe, path, object or one of its members does not exist.</summary>
    public const string NotFound = "not_found";

    /// <summary>Malformed path, bad offset, non-object body on a write, header larger than MaxMsgHeaderBytes, etc.</summary>
    public const string InvalidArgument = "invalid_argument";

    /// <summary>
    /// Caller's action would weaken a tribe's secrecy invariant
    /// (e.g. marks-object on a write-protected blob, or a siblings-PUT value
    /// that doesn't cover a protected subtree's labels).
    /// <c>detail.operation</c> carries the specific operation label.
    /// </summary>
    public const string SecrecyDowngradeForbidden = "secrecy_downgrade_forbidden";

    /// <summary>Token bucket exhausted for this tenant. Client should backoff using Retry-After.</summary>
    public const string RateLimited = "rate_limited";

    /// <summary>
    /// Server-side timeout or wait-time exceeded. Also surfaces when a
    /// blocking call timed out before changes arrived (probe / poll) —
    /// clients can distinguish via that op's timeouts_ok response.
    /// </summary>
    public const string Unavailable = "unavailable";

    /// <summary>If-Match / If-RootCas precondition failed; client should refetch and retry. NEW_WRITE only.</summary>
    public const string Conflict = "conflict";

    /// <summary>
    /// Generic server fault. Correlate with the server's logical tag —
    /// the <c>detail.errorId</c> (storage) / <c>detail.correlationId</c> (queue)
    /// carried on the reply / <c>ControlError.detail</c>.
    /// </summary>
    public const string Internal = "internal";

    /// <summary>
    /// The serving backend doesn't implement this operation — a temporary
    /// per-deployment condition, distinct from the permanent
    /// <see cref="InvalidArgument"/> (malformed input). ObjCache falls back
    /// to the DurableStore sister; UI surfaces show "incompatible with this
    /// server" instead of a generic error.
    /// </summary>
    public const string Unsupported = "storage_unsupported";
}
