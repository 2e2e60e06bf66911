/*
 * Turns delivered messages that carry a file reference into calls of a caller-supplied processing
 * delegate, and answers a summarize tool through an optional summarizer. Each delivery first
 * passes a per-instance dedup keyed by context id and change sequence. If a fileRef is found, it
 * is processed, the context may be left, and then the processed ack is sent; if processing fails,
 * the key is released instead.
 */
using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>
/// A file reference shared with the agent.
/// </summary>
public sealed record FileRef(string ContextFileId, string Name = "", string MimeType = "");

/// <summary>
/// A summary produced by a file handler, with an optional <see cref="Version"/> it reflects.
/// </summary>
public sealed record FileSummary(string Summary, string? Version = null);

/// <summary>
/// Handler that processes file references delivered in messages and registers a <c>summarize</c>
/// provided tool. SupportedMimeTypes is the declared list of types this handler supports.
/// </summary>
public class FileHandlerAgent : ToolpackRouter
{
    public IReadOnlyList<object> SupportedMimeTypes { get; }
    /// <summary>
    /// Takes the client, context id, parsed file ref, the message's MessageRef and the delivery
    /// token; it runs only after the dedup gate passes and a file ref is found.
    /// </summary>
    private readonly Func<AgentClient, string, FileRef, string, CancellationToken, Task> _process;
    /// <summary>
    /// Optional; when it is null, summarize answers tool_not_implemented. It receives the file ref,
    /// focus text and a token cap, and is always called with CancellationToken.None.
    /// </summary>
    private readonly Func<FileRef, string, int, CancellationToken, Task<FileSummary>>? _summarize;
    private readonly bool _autoLeave;
    private readonly Dedup _dedup = new();

    public FileHandlerAgent(
        IReadOnlyList<object> supportedMimeTypes,
        Func<AgentClient, string, FileRef, string, CancellationToken, Task> process,
        Func<FileRef, string, int, CancellationToken, Task<FileSummary>>? summarize = null,
        bool autoLeave = true)
    {
        SupportedMimeTypes = supportedMimeTypes;
        _process = process;
        _summarize = summarize;
        _autoLeave = autoLeave;
        Register(
            new ProvidedTool
            {
                ToolName = "summarize",
                DescriptionForLlm = "Summarize the given file (≤tokenCap, optionally biased by focus). Returns {summary, version?}.",
                Recallable = true,
                Audience = "both",
            },
            OnSummarizeAsync);
    }

    private async Task<object?> OnSummarizeAsync(InvokeProvidedToolRequest t)
    {
        if (_summarize is null) return new { error = "tool_not_implemented" };
        var a = t.Args;
        // Missing or non-string args become empty strings; unlike TryFileRef, an empty name is
        // accepted here.
        var f = new FileRef(Prop(a, "contextFileId"), Prop(a, "name"), Prop(a, "mimeType"));
        var focus = Prop(a, "focus");
        // For example, {"tokenCap": 500} gives 500, while a missing key, non-object args or a
        // non-integral 1.5 gives 0.
        var cap = a.ValueKind == JsonValueKind.Object && a.TryGetProperty("tokenCap", out var c) && c.TryGetInt32(out var n) ? n : 0;
        // A HarborAgentException surfaces its Code as the error, and any other exception becomes
        // summarize_failed, so the tool returns an object instead of throwing.
        try
        {
            var r = await _summarize(f, focus, cap, CancellationToken.None);
            return new { summary = r.Summary, version = r.Version };
        }
        catch (HarborAgentException e) { return new { error = e.Code }; }
        catch { return new { error = "summarize_failed" }; }
    }

    public override async Task OnDeliverMessageAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct)
    {
        var c = new AgentClient(conn);
        // When Begin refuses the key, the delivery is acknowledged at once and _process is not
        // called.
        if (!_dedup.Begin(m.ContextId, m.ChangeSeq))
        {
            await c.AckDeliveryAsync(m.ContextId, m.ChangeSeq, ct);
            return;
        }

        var fr = ParseFileRef(m.ReferenceInfo);
        if (fr is not null)
        {
            try
            {
                await _process(c, m.ContextId, fr, m.MessageRef, ct);
            }
            catch
            {
                // The key is released before rethrowing, and no ack is sent for the failed
                // attempt.
                _dedup.Release(m.ContextId, m.ChangeSeq);
                throw;
            }

            // The agent leaves the context before the processed ack below is sent.
            if (_autoLeave)
                await c.LeaveContextAsync(m.ContextId, "file handled", ct);
        }

        // Messages without a file ref reach this too, so every admitted delivery that does not
        // throw is acknowledged.
        await _dedup.AckProcessedAsync(c, m.ContextId, m.ChangeSeq, ct);
    }

    /// <summary>
    /// Extract a file ref from reference info: directly, from its aside, or from the aside's payload.
    /// Returns null when the info is missing, not an object, or holds no valid file ref.
    /// </summary>
    public static FileRef? ParseFileRef(JsonElement? referenceInfo)
    {
        if (!referenceInfo.HasValue || referenceInfo.Value.ValueKind != JsonValueKind.Object) return null;
        var r = referenceInfo.Value;
        // Precedence: a valid top-level fileRef beats one in aside. A top-level fileRef with an
        // empty name is skipped, and the search moves on to aside and then aside.payload.
        if (TryFileRef(r, out var fromR)) return fromR;
        if (r.TryGetProperty("aside", out var aside) && aside.ValueKind == JsonValueKind.Object)
        {
            if (TryFileRef(aside, out var fromAside)) return fromAside;
            if (aside.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.Object &&
                TryFileRef(payload, out var fromPayload)) return fromPayload;
        }
        return null;
    }

    private static bool TryFileRef(JsonElement obj, out FileRef? fileRef)
    {
        fileRef = null;
        if (!obj.TryGetProperty("fileRef", out var fr) || fr.ValueKind != JsonValueKind.Object) return false;
        var name = Prop(fr, "name");
        // Name is the only required field; contextFileId and mimeType may be empty.
        if (name.Length == 0) return false;
        fileRef = new FileRef(Prop(fr, "contextFileId"), name, Prop(fr, "mimeType"));
        return true;
    }

    /// <summary>
    /// Gives "" for a non-object element, a missing key or a non-string value; for example,
    /// {"name": 5} gives "", so callers never see null.
    /// </summary>
    private static string Prop(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
