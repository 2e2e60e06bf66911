using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>
/// Agent file API for a context. Named agent tools (file.fetch, file.mkdir, ...) are resolved to their
/// toolId once via tools.list and cached. Stream-based read/write ride binary frames.
/// </summary>
public sealed class Files
{
    private readonly AgentClient _client;
    private readonly string _contextId;
    private readonly string _actAs;
    /// <summary>
    /// Maps a friendly tool name to its resolved toolId. Only successful lookups are stored, and
    /// entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cache;
    /// <summary>The in-memory (ReadAsync) read size cap. The Stream form has no cap.</summary>
    public long MaxInMemoryBytes { get; set; } = 8L * 1024 * 1024;

    /// <summary>
    /// actAs is passed on every tool call made through this instance.
    /// </summary>
    public Files(AgentClient client, string contextId, string actAs = "self")
    {
        _client = client;
        _contextId = contextId;
        _actAs = actAs;
        _cache = new ConcurrentDictionary<string, string>();
    }

    /// <summary>List files in the working store (optional glob pattern).</summary>
    public Task<JsonElement> ListAsync(string? pattern = null, CancellationToken ct = default) =>
        _client.ExecuteToolAsync(_contextId, "context_file_list", pattern is null ? new { } : new { pattern }, _actAs, ct);

    /// <summary>
    /// Open a read stream over a file's bytes (binary frames under the hood).
    /// </summary>
    public async Task<Stream> OpenReadStreamAsync(string name, CancellationToken ct = default)
    {
        var streamId = Guid.NewGuid();
        var conn = _client.Connection;
        // The inbound channel is opened before the read control request is sent.
        var reader = conn.OpenInboundBinary(streamId, out var activity);
        Task<JsonElement> control;
        try
        {
            control = await _client.ContextFileReadControlDeferredAsync(_contextId, name, streamId,
                null, null, activity, ct).ConfigureAwait(false);
        }
        catch
        {
            // If sending the control request fails, the inbound channel is completed so it is not
            // left open.
            conn.CompleteInboundBinary(streamId);
            throw;
        }
        // The control response is watched in the background. A fault completes the inbound stream
        // with that exception, so the reader gets the error instead of waiting for frames that
        // never come.
        _ = ObserveReadControlFaultAsync(conn, streamId, control);
        return reader.AsStream();
    }

    private static async Task ObserveReadControlFaultAsync(
        AgentConnection conn,
        Guid streamId,
        Task<JsonElement> control)
    {
        try
        {
            await control.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            conn.CompleteInboundBinary(streamId, ex);
        }
    }

    /// <summary>
    /// Open a write stream that uploads as bytes arrive (binary frames under the hood).
    /// </summary>
    public async Task<Stream> OpenWriteStreamAsync(string name, string? mimeType = null, CancellationToken ct = default)
    {
        var streamId = Guid.NewGuid();
        var activity = new StreamActivity("write");
        // Activity is entered before the begin request is sent, and both are handed to the write
        // stream.
        activity.Enter();
        var sendBegin = await _client.ContextFileWriteControlDeferredAsync(
            _contextId, name, streamId, mimeType, activity, ct).ConfigureAwait(false);
        return new BinaryOutboundWriteStream(_client.Connection, streamId, sendBegin, activity);
    }

    /// <summary>Read a file fully (rides the read stream under the hood).</summary>
    public async Task<byte[]> ReadAsync(string name, CancellationToken ct = default)
    {
        var stream = await OpenReadStreamAsync(name, ct).ConfigureAwait(false);
        try
        {
            using var ms = new MemoryStream();
            // Data is copied in 81920-byte chunks. The running total is checked before each copy.
            // With the default 8 MiB cap (8,388,608 bytes), a file of exactly that size is
            // returned, and one more byte throws file_too_large_use_stream.
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > MaxInMemoryBytes)
                    throw new HarborAgentException("file_too_large_use_stream");
                ms.Write(buffer, 0, read);
            }
            return ms.ToArray();
        }
        finally
        {
            // Runs on success, on the size cap and on cancellation alike.
            await stream.DisposeAsync();
        }
    }

    /// <summary>Write a file fully (rides the write stream under the hood).</summary>
    public async Task WriteAsync(string name, byte[] data, string? mimeType = null, CancellationToken ct = default)
    {
        var stream = await OpenWriteStreamAsync(name, mimeType, ct).ConfigureAwait(false);
        // The stream is disposed even if the write throws.
        await using (stream.ConfigureAwait(false))
        {
            await stream.WriteAsync(data, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Delete a file.</summary>
    public Task<JsonElement> DeleteAsync(string name, CancellationToken ct = default) =>
        _client.ExecuteToolAsync(_contextId, "context_file_delete", new { name }, _actAs, ct);

    /// <summary>Stat a file.</summary>
    public Task<JsonElement> StatAsync(string name, CancellationToken ct = default) =>
        _client.ExecuteToolAsync(_contextId, "context_file_stat", new { name }, _actAs, ct);

    /// <summary>Rename a file within the context.</summary>
    public Task<JsonElement> MoveAsync(string from, string to, CancellationToken ct = default) =>
        _client.ExecuteToolAsync(_contextId, "context_file_move", new { from, to }, _actAs, ct);

    /// <summary>
    /// Invoke a named agent tool, resolving the friendly name (e.g. "file.fetch") through
    /// tools.list and caching the resolved toolId. Typed entry points (FetchAsync, GitCloneAsync, ...) delegate to
    /// this; the returned JsonElement carries the tool's result as opaque JSON.
    /// </summary>
    public async Task<JsonElement> AgentToolAsync(string name, object? args, CancellationToken ct = default)
    {
        var toolId = await ResolveAsync(name, ct);
        return await _client.ExecuteToolAsync(_contextId, toolId, args, _actAs, ct);
    }

    /// <summary>Fetch remote content into a context file.</summary>
    public Task<JsonElement> FetchAsync(object args, CancellationToken ct = default) => AgentToolAsync("file.fetch", args, ct);
    /// <summary>Git-clone a repository into the context.</summary>
    public Task<JsonElement> GitCloneAsync(object args, CancellationToken ct = default) => AgentToolAsync("file.git_clone", args, ct);
    /// <summary>Create a directory.</summary>
    public Task<JsonElement> MkdirAsync(object args, CancellationToken ct = default) => AgentToolAsync("file.mkdir", args, ct);
    /// <summary>Archive context files.</summary>
    public Task<JsonElement> CompressAsync(object args, CancellationToken ct = default) => AgentToolAsync("file.compress", args, ct);
    /// <summary>Unpack an archive.</summary>
    public Task<JsonElement> ExtractAsync(object args, CancellationToken ct = default) => AgentToolAsync("file.extract", args, ct);
    /// <summary>Cross-context copy into this context.</summary>
    public Task<JsonElement> CrossCopyAsync(object args, CancellationToken ct = default) => AgentToolAsync("file.cross_copy", args, ct);
    /// <summary>Create a link entry.</summary>
    public Task<JsonElement> LinkAsync(object args, CancellationToken ct = default) => AgentToolAsync("file.link", args, ct);

    private async Task<string> ResolveAsync(string name, CancellationToken ct)
    {
        // Concurrent first calls for the same name may each query tools.list. They write the same
        // toolId, so the cache stays consistent.
        if (_cache.TryGetValue(name, out var hit)) return hit;
        var tools = await _client.ListToolsAsync(_contextId, name, null, _actAs, ct);
        if (tools.ValueKind == JsonValueKind.Array)
            foreach (var t in tools.EnumerateArray())
            {
                var toolId = t.TryGetProperty("toolId", out var v) ? v.GetString() : null;
                // Accepts an exact match or a namespaced id ending in "/" plus the name, e.g.
                // "ns/file.fetch" for "file.fetch". The first match in list order wins.
                if (toolId is not null && (toolId == name || toolId.EndsWith("/" + name, StringComparison.Ordinal)))
                {
                    _cache[name] = toolId;
                    return toolId;
                }
            }

        // A non-array result or no match throws. Since failures are not cached, the next call
        // queries again.
        throw new HarborAgentException("file_tool_not_found");
    }
}

/// <summary>
/// Extension helpers for file access and user views.
/// </summary>
public static class AgentClientFilesExtensions
{
    /// <summary>File operations for a context (the agent's working-file store).</summary>
    public static Files Files(this AgentClient client, string contextId, string actAs = "self") =>
        new Files(client, contextId, actAs);

    /// <summary>
    /// Ask the owner's browser to open a page.
    /// </summary>
    /// <param name="style">0 = unset (omitted from the request).</param>
    /// <param name="durationSec">Values &lt;= 0 are omitted from the request.</param>
    public static Task<JsonElement> OpenUserViewAsync(
        this AgentClient client, string contextId, string title, string url,
        string? proxyAgentId = null, int style = 0, int durationSec = 0, CancellationToken ct = default) =>
        client.ExecuteToolAsync(contextId, "ui_url_open",
            new { title, url, proxyAgentId, style = style == 0 ? (int?)null : style,
                 durationSec = durationSec <= 0 ? (int?)null : durationSec },
            actAs: "self", ct);

    /// <summary>
    /// Mint a link URL for the given url that a human can open directly.
    /// </summary>
    public static async Task<string> UserViewLinkAsync(
        this AgentClient client, string contextId, string url, string? proxyAgentId = "self", CancellationToken ct = default)
    {
        // proxyAgentId defaults to "self" here. An explicit null is passed through as null.
        var r = await client.ExecuteToolAsync(contextId, "ui_url_link", new { url, proxyAgentId }, actAs: "self", ct);
        // A missing "url" property makes GetProperty throw. A null url throws
        // InvalidOperationException.
        return r.GetProperty("url").GetString() ?? throw new InvalidOperationException("ui_url_link returned no url");
    }
}
