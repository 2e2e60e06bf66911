/*
 * Immutable records that carry storage request and result payloads. Each request record here pairs
 * ContextId, StorageOperator and IdempotencyKey with its own arguments, and the commit result
 * leaves Sha256 out of the JSON when it is null.
 */
using System;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>Storage host operation payloads.</summary>
public sealed record StorageCommitUploadResult(
    string FileId,
    long ByteSize,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Sha256 = null);

/// <summary>
/// Names the upload by its Ticket string, not by a FileId.
/// </summary>
public sealed record StorageAbortUpload(
    string ContextId,
    StorageOperator Operator,
    string IdempotencyKey,
    string Ticket);

public sealed record StorageGetDownloadUrl(
    string ContextId,
    StorageOperator Operator,
    string IdempotencyKey,
    string FileId,
    int TtlSec);

/// <summary>
/// ExpiresAt is a DateTimeOffset, so its UTC offset is kept when serialized.
/// </summary>
public sealed record StorageDownloadUrlResult(
    string Url,
    DateTimeOffset ExpiresAt);

public sealed record StorageRename(
    string ContextId,
    StorageOperator Operator,
    string IdempotencyKey,
    string FileId,
    string NewName);

public sealed record StorageDelete(
    string ContextId,
    StorageOperator Operator,
    string IdempotencyKey,
    string FileId);

/// <summary>
/// SourceFileId names the file to copy; Name and Secret are set on the copy.
/// </summary>
public sealed record StorageCopy(
    string ContextId,
    StorageOperator Operator,
    string IdempotencyKey,
    string SourceFileId,
    string Name,
    bool Secret);
