/*
 * Immutable request and result records for storage calls: copying a file, elevating a context,
 * deleting a container and listing its files. Each request names a context, an operator and an
 * idempotency key.
 */
using System.Collections.Generic;

namespace Harbor.Agent.Sdk;

public sealed record StorageCopyResult(string FileId);
public sealed record StorageElevateContext(string ContextId, StorageOperator Operator, string IdempotencyKey);
public sealed record StorageFailedItem(string FileId, string Reason);
public sealed record StorageElevateContextResult(IReadOnlyList<StorageFailedItem> Failed)
{
    /// <summary>
    /// Builds a result whose Failed list is empty, meaning no item failed.
    /// </summary>
    public static StorageElevateContextResult AllSucceeded => new(Array.Empty<StorageFailedItem>());
}

public sealed record StorageDeleteContainer(string ContextId, StorageOperator Operator, string IdempotencyKey, int MaxFiles);
public sealed record StorageDeleteContainerResult(int Remaining);

public sealed record StorageList(string ContextId, StorageOperator Operator, string IdempotencyKey);
/// <summary>
/// CreatedAt is nullable, so a listed file may carry no creation time.
/// </summary>
public sealed record StorageFileInfo(
    string     FileId,
    string     Name,
    long       ByteSize,
    string     MimeType,
    bool       Secret,
    string     UploaderId,
    DateTimeOffset? CreatedAt);

public sealed record StorageListResult(IReadOnlyList<StorageFileInfo> Files);
