using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>
/// A typed FileStorage failure.
/// <list type="bullet">
///   <item><see cref="Code"/> - the SDK discriminant.</item>
///   <item><see cref="DoclibCode"/> - the wire error string the
///     backend reply carried; null if absent.</item>
///   <item><see cref="TraceId"/> - the backend's opaque ref for
///     debugging.</item>
///   <item><see cref="Retryable"/> - true for transient failures,
///     false for terminal rejections.</item>
/// </list>
/// </summary>
public sealed class StorageException : Exception
{
    /// <summary>
    /// Code is always set by the constructor; DoclibCode and TraceId stay null unless the caller
    /// supplies them.
    /// </summary>
    public string Code { get; }
    public bool Retryable { get; }
    public string? DoclibCode { get; }
    public string? TraceId { get; }

    /// <summary>
    /// Retryable defaults to false, so a failure built without that flag is treated as terminal.
    /// The message goes to Exception.Message through the base constructor; none of these values is
    /// checked, so an empty code is kept as given.
    /// </summary>
    public StorageException(string code, string message, bool retryable = false,
        string? doclibCode = null, string? traceId = null) : base(message)
    {
        Code = code;
        Retryable = retryable;
        DoclibCode = doclibCode;
        TraceId = traceId;
    }
}

/// <summary>
/// The FileStorage operator identity that rides on every mutation frame:
/// the acting user, the operator kind, and optionally the user acted for.
/// </summary>
public sealed record StorageOperator(string UserId, string Kind, string? OnBehalfOfUserId = null);

/// <summary>
/// Input for <c>ensure_container</c>. <paramref name="IdempotencyKey"/>
/// lets identical retries replay rather than conflict.
/// </summary>
public sealed record StorageEnsureContainer(string ContextId, StorageOperator Operator, string IdempotencyKey);

/// <summary>
/// Input for <c>begin_upload</c>. <paramref name="Secret"/> marks the file's
/// visibility. <paramref name="ReplaceFileId"/>, when set, asks for a new
/// version of that existing file; null/empty means a plain new-file upload.
/// </summary>
public sealed record StorageBeginUpload(
    string ContextId,
    StorageOperator Operator,
    string IdempotencyKey,
    string Name,
    string MimeType,
    long? ByteSize,
    bool Secret,
    string? ReplaceFileId = null);

/// <summary>
/// The result of <c>begin_upload</c>: where to send the bytes, the opaque
/// <paramref name="Ticket"/> to pass to <see cref="StorageCommitUpload"/>,
/// and the part size fixed at begin_upload.
/// </summary>
public sealed record StorageBeginUploadResult(string UploadUrl, string Ticket, long PartSize);

/// <summary>
/// Input for <c>commit_upload</c>, carrying the ticket from begin_upload.
/// </summary>
public sealed record StorageCommitUpload(
    string ContextId,
    StorageOperator Operator,
    string IdempotencyKey,
    string Ticket);
