using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>依 docs/design/agent-control-surface.md §3:一个 AgentClient = 一条 AgentHost 连接(同一条登录连接 = 一个 agent 实例)。</summary>
public sealed class AgentClient
{
    private readonly AgentConnection _conn;

    public AgentClient(AgentConnection conn) => _conn = conn;

    /// <summary>Every agent call goes through here so an old AgentHost that
    /// reports an unknown verb as a plain `{"error":"unknown type"}` body fails
    /// loudly and coded, instead of handing the caller a result element whose
    /// `.error` property silently reads as null (= "succeeded"). This is what
    /// turns "N/A" into a visible verdict on a rolling upgrade.</summary>
    private async Task<JsonElement> CallAsync(
        string type, object payload, CancellationToken ct, TimeSpan? timeout = null)
        => ThrowIfError(await _conn.CallAsync(type, payload, ct, timeout));

    /// <summary>The single chokepoint that turns an `{"error":…}` reply into a
    /// typed <see cref="HarborAgentException"/> instead of letting callers read
    /// the error as a normal result (the old silent-mask seed). It now keeps the
    /// structured recovery fields the server attaches (retryable /
    /// taskTimeoutSec / requestId / availableModels) so an MCP / tool layer can
    /// map them to a useful tool result rather than opaque text.</summary>
    internal static JsonElement ThrowIfError(JsonElement el)
    {
        // Only an object reply whose error property is a JSON string counts as a failure. An error
        // of any other kind (number, object, null) passes through unchanged and is treated as a
        // result, and so does any non-object reply.
        if (el.ValueKind == JsonValueKind.Object
            && el.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
            throw new HarborAgentException(e.GetString()!, ReadRetryable(el), ReadTaskTimeoutSec(el), ReadRequestId(el),
                ReadAvailableModels(el), ReadErrorMessage(el), ReadUpstreamStatus(el), ReadObject(el, "upstreamError"), ReadObject(el, "moderationDetails"),
                ReadString(el, "modelRef"), ReadString(el, "servedModelRef"), ReadString(el, "refusedBy"), ReadString(el, "upstreamCode"));
        return el;
    }

    /// <summary>Reads a server-stamped string unless it is missing, non-string,
    /// or empty. Keeps ServiceLayer as the translator/classifier; AgentHost only
    /// forwards the neutral routing facts already present in its local error.</summary>
    internal static string? ReadString(JsonElement el, string key)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v)
           && v.ValueKind == JsonValueKind.String
           && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>Reads a server-stamped HTTP status code, rejecting malformed
    /// wire data rather than manufacturing a success-shaped result.</summary>
    internal static int? ReadUpstreamStatus(JsonElement el)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty("upstreamStatus", out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n : null;

    /// <summary>A redacted upstream error payload. It is only cloned, never
    /// summarized or typed here; the caller remains the sole transport classifier.</summary>
    internal static JsonElement? ReadObject(JsonElement el, string key)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v)
           && v.ValueKind == JsonValueKind.Object
            ? v.Clone() : null;

    /// <summary>Human-readable recovery hint the server may attach alongside
    /// the machine-friendly `error` code (today: `context_in_use`). SDK-side
    /// callers surface this verbatim in their own error path so an operator
    /// who never sees the agent's WS close reason still learns what to do
    /// next. Stays null when the server omitted the field.</summary>
    internal static string? ReadErrorMessage(JsonElement el)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty("errorMessage", out var v)
           && v.ValueKind == JsonValueKind.String
           && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>Reads the live served model catalog some server errors attach
    /// under 'availableModels'. Strings only, and only when the server supplied
    /// an array -- a missing catalog stays null so a caller can never mistake
    /// "no catalog data" for "the server says nothing is served" when deciding
    /// whether refreshing is worthwhile.</summary>
    internal static IReadOnlyList<string>? ReadAvailableModels(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object
            || !el.TryGetProperty("availableModels", out var v)
            || v.ValueKind != JsonValueKind.Array)
            return null;
        // An empty array, or one with no string items, yields an empty list. That stays distinct
        // from the null returned when the field is missing or not an array. Non-string items are
        // dropped, so ["a",1,"b"] reads as ["a","b"].
        var list = new List<string>();
        foreach (var item in v.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String) list.Add(item.GetString()!);
        return list;
    }

    /// <summary>Reads the server's explicit retryability decision; null when it
    /// did not state one (plain errors -> MCP default non-retryable).</summary>
    internal static bool? ReadRetryable(JsonElement el)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty("retryable", out var v)
           && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : null;

    /// <summary>
    /// Any JSON number is taken as is, including zero, negatives and fractions; no range is applied
    /// here. A non-number reads as null.
    /// </summary>
    internal static double? ReadTaskTimeoutSec(JsonElement el)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty("taskTimeoutSec", out var v)
           && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;

    /// <summary>
    /// Unlike ReadString, an empty string comes back as "" rather than null. An explicit JSON null
    /// fails the kind check and reads as null.
    /// </summary>
    internal static string? ReadRequestId(JsonElement el)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty("requestId", out var v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// The error check runs before deserializing, so an error body is raised as
    /// HarborAgentException and never turned into a half-filled T.
    /// </summary>
    private async Task<T> CallAsync<T>(string type, object payload, CancellationToken ct)
    {
        var el = await CallAsync(type, payload, ct);
        // A reply body of literal null deserializes to null. The null-forgiving operator only
        // affects the compiler, so such a result reaches the caller as null.
        return JsonSerializer.Deserialize<T>(el, Wire.Json)!;
    }

    internal AgentConnection Connection => _conn;

    // Same generic-invoke chokepoint, but for a transport where a terminal
    // *payload* is the answer rather than a failure (see
    // AgentConnection.CallAsyncDeferredIdle) -- used by the handle-based file
    // read/write openers, which surface the ordinary ack inside the result
    // task instead. Only this SDK wrapper knows the `{"error"}`-body
    // convention GenericControls/handlers.ts defines.
    internal async Task<Task<JsonElement>> ContextFileReadControlDeferredAsync(
        string contextId, string name, Guid streamId, long? offset, long? length,
        StreamActivity activity, CancellationToken ct)
        => ObserveErrorAsync(await _conn.CallAsyncDeferredIdle(
            "ContextFileRead",
            new
            {
                contextId,
                name,
                // Wire's settings use UUID converters elsewhere; keep this
                // explicit and dependency-free for this one opaque id.
                streamId = streamId.ToString(),
                offset,
                length,
            },
            activity,
            () => AgentConnection.ReadStreamIdleTimeout,
            ct).ConfigureAwait(false));

    /// <summary>
    /// Same shape as the read opener, but the idle limit comes from CallTimeout instead of
    /// ReadStreamIdleTimeout. The limit is handed over as a delegate, so its value is read when the
    /// connection asks for it and is not captured at this call.
    /// </summary>
    internal async Task<Task<JsonElement>> ContextFileWriteControlDeferredAsync(
        string contextId, string name, Guid streamId, string mimeType,
        StreamActivity activity, CancellationToken ct)
        => ObserveErrorAsync(await _conn.CallAsyncDeferredIdle(
            "ContextFileWrite",
            new
            {
                contextId,
                name,
                streamId = streamId.ToString(),
                mimeType,
            },
            activity,
            () => AgentConnection.CallTimeout,
            ct).ConfigureAwait(false));

    /// <summary>
    /// The outer task completes once the deferred call is set up. The error convention is applied
    /// only when the returned inner task is awaited, so an error reply surfaces there and not from
    /// the opener.
    /// </summary>
    private static async Task<JsonElement> ObserveErrorAsync(Task<JsonElement> raw)
        => ThrowIfError(await raw.ConfigureAwait(false));

    // ---------- 会话循环 ----------
    public Task<SendResult> SendMessageAsync(
        string contextId, IEnumerable<object> contents,
        IEnumerable<Recipient>? recipients = null, string actAs = "self", CancellationToken ct = default,
        bool addressedToLlm = false, string? taskState = null, string? replyExpectation = null,
        bool? linkPreview = null,
        string? participantId = null,
        string? visibility = null,
        bool? needMet = null,
        string? targetInstanceId = null)
    {
        // `participantId` is the group's own identity for this poster;
        // null/empty keeps the payload byte-compatible with every pre-identity caller.
        var payload = new Dictionary<string, object?>
        {
            ["contextId"] = contextId, ["contents"] = contents,
            ["recipients"] = recipients, ["actAs"] = actAs,
            ["addressedToLlm"] = addressedToLlm, ["taskState"] = taskState,
            ["replyExpectation"] = replyExpectation, ["linkPreview"] = linkPreview,
        };
        // The base keys above are always written, as JSON null when unset. The four below are
        // added only when given, so a call that passes none of them sends just the base keys.
        if (!string.IsNullOrEmpty(participantId)) payload["participantId"] = participantId;
        if (!string.IsNullOrEmpty(visibility)) payload["visibility"] = visibility;
        // needMet is tested for null, not for truth, so an explicit false is still sent.
        if (needMet is not null) payload["needMet"] = needMet;
        if (!string.IsNullOrEmpty(targetInstanceId)) payload["targetInstanceId"] = targetInstanceId;
        return CallAsync<SendResult>("SendMessage", payload, ct);
    }

    /// <summary>
    /// A null recipientId sends recipients as null, not as an empty list.
    /// </summary>
    public Task<SendResult> SendTextAsync(string contextId, string text, string? recipientId = null, CancellationToken ct = default)
        => SendMessageAsync(contextId, new[] { Blocks.Text(text) },
            recipientId is null ? null : new[] { new Recipient(recipientId) }, ct: ct);

    private sealed record HistoryResult(IReadOnlyList<MessageView> Messages);

    /// <summary>
    /// A before of zero or less is sent as null, so the default 0 sends no cursor. Only a positive
    /// value is passed through.
    /// </summary>
    public async Task<IReadOnlyList<MessageView>> QueryHistoryAsync(string contextId, long before = 0, int limit = 50, CancellationToken ct = default)
        => (await CallAsync<HistoryResult>("QueryHistory", new { contextId, before = before > 0 ? (long?)before : null, limit }, ct)).Messages;

    public Task<ParticipantsResult> GetParticipantsAsync(string contextId, CancellationToken ct = default)
        => CallAsync<ParticipantsResult>("GetParticipants", new { contextId }, ct);

    public Task<MemberChangeResult> InviteAsync(string contextId, NameRef target, string actAs = "self", CancellationToken ct = default, string? instanceLabel = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["contextId"] = contextId,
            ["target"] = target,
            ["actAs"] = actAs,
        };
        // AddParticipant's optional instanceLabel
        // is the caller-owned proof that an inherited agent participant is
        // the same external Codex channel, not an automatic liveness-only
        // rebind. Omit the key when null so a pre-fanout or non-Codex caller
        // still uses MemberActions' ordinary own-participant Invite shape.
        if (!string.IsNullOrWhiteSpace(instanceLabel))
            payload["instanceLabel"] = instanceLabel;
        return CallAsync<MemberChangeResult>("Invite", payload, ct);
    }

    public Task<MemberChangeResult> RemoveParticipantAsync(string contextId, NameRef target, string? reason = null, string actAs = "self", CancellationToken ct = default)
        => CallAsync<MemberChangeResult>("RemoveParticipant", new { contextId, target, reason, actAs }, ct);

    // ---------- 工具执行 ----------
    public async Task<JsonElement> ExecuteToolAsync(string contextId, string toolId, object args, string actAs = "self", CancellationToken ct = default,
        string? origin = null, string? targetInstanceId = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["contextId"] = contextId, ["toolId"] = toolId, ["args"] = args, ["actAs"] = actAs,
        };
        // An empty origin is omitted like a null one.
        if (!string.IsNullOrEmpty(origin)) payload["origin"] = origin;
        // Omitted unless the caller already resolved one concrete Agent
        // deployment, so an ordinary single-deployment host
        // call keeps its exact pre-fanout byte shape.
        if (!string.IsNullOrEmpty(targetInstanceId)) payload["targetInstanceId"] = targetInstanceId;
        var el = await CallAsync("ExecuteTool", payload, ct);
        // A missing result yields default(JsonElement), whose ValueKind is Undefined. Callers must
        // check that before reading, because value accessors throw on it.
        return el.TryGetProperty("result", out var r) ? r : default;
    }

    public Task<JsonElement> InvokeToolAsync(string toolId, object args, string contextId, string actAs = "self", CancellationToken ct = default,
        string? origin = null, string? targetInstanceId = null)
        => ExecuteToolAsync(contextId, toolId, args, actAs, ct, origin, targetInstanceId);

    public async Task<JsonElement> ListToolsAsync(string contextId, string? query = null, int? limit = null, string actAs = "self", CancellationToken ct = default,
        string? targetInstanceId = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["contextId"] = contextId, ["query"] = query, ["limit"] = limit, ["actAs"] = actAs,
        };
        // Same optional-routing contract as ExecuteToolAsync.
        if (!string.IsNullOrEmpty(targetInstanceId)) payload["targetInstanceId"] = targetInstanceId;
        var el = await CallAsync("ListTools", payload, ct);
        // A missing tools field yields an Undefined element, as in ExecuteToolAsync; no empty
        // array is manufactured.
        return el.TryGetProperty("tools", out var t) ? t : default;
    }

    // ---------- 上下文实时实例 ----------
    /// <summary>请求当前身份可见的上下文内实例行。</summary>
    /// <remarks>act_as 和 context id 为空由服务端拒绝；本方法不猜测或缓存 live row。</remarks>
    public async Task<IReadOnlyList<ClientInstanceInfo>> ListClientInstancesAsync(
        string contextId, string actAs, CancellationToken ct = default)
    {
        var el = await CallAsync("ListClientInstances", new { contextId, actAs }, ct);
        // An items field holding JSON null deserializes to null and is replaced with an empty
        // list. A missing field gives an empty list as well, so callers never receive null.
        return el.TryGetProperty("items", out var items)
            ? JsonSerializer.Deserialize<List<ClientInstanceInfo>>(items, Wire.Json) ?? new List<ClientInstanceInfo>()
            : new List<ClientInstanceInfo>();
    }

    /// <summary>只patch指定实例的会话属性;不触摸账号配置</summary>
    public Task<ClientInstanceInfo> UpdateClientInstancePropertiesAsync(
        string contextId, string actAs, string instanceId, object patch, CancellationToken ct = default)
        => CallAsync<ClientInstanceInfo>("UpdateClientInstanceProperties", new
        {
            contextId,
            actAs,
            instanceId,
            patch,
        }, ct);

    // ---------- 控制 verb ----------
    /// <summary>
    /// 以当前会话发起方身份创建子上下文。
    /// <paramref name="asOwner"/>=true(默认)把该会话调用方写
    /// 为子上下文 owner(OpenContext 的默认路径);传 false 时由系统以 relay
    /// 自身身份建房(relay_hosted_interactive_rooms)。Agent 不能选 owner。
    /// </summary>
    public async Task<string> OpenContextAsync(
        string? parentContextId, long? budgetTokens, bool budgetRequiresApproval,
        string? title = null, bool asOwner = true, bool needsTitleDescription = false, bool contextLlmEnabled = true, CancellationToken ct = default,
        string? llmSilence = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["title"] = title, ["asOwner"] = asOwner, ["needsTitleDescription"] = needsTitleDescription,
            ["contextLlmEnabled"] = contextLlmEnabled,
            ["budgetRequiresApproval"] = budgetRequiresApproval,
        };
        // parentContextId is omitted when null or empty.
        if (!string.IsNullOrEmpty(parentContextId)) payload["parentContextId"] = parentContextId;
        // budgetTokens is omitted only when null, so an explicit 0 is still sent.
        if (budgetTokens is { } tokens) payload["budgetTokens"] = tokens;
        // Omitted entirely when null -> the server's default-visible normalization
        // applies, so this stays byte-compatible with pre-three-mode Agent clients.
        if (!string.IsNullOrEmpty(llmSilence)) payload["llmSilence"] = llmSilence;
        var el = await CallAsync("OpenContext", payload, ct);
        // A reply without contextId, or with a null one, returns "" rather than throwing. Callers
        // must treat an empty string as "no id".
        return el.TryGetProperty("contextId", out var c) ? c.GetString() ?? "" : "";
    }

    /// <summary>上下文预算与申请门:请求的绝对预算若超出申请门则仅产生
    /// BudgetGrantRequested 不改变预算,自动批准时立即应用并返回。
    /// </summary>
    public Task<BudgetGrant> RequestBudgetAsync(string contextId, long deltaTokens, string? reason = null, CancellationToken ct = default)
        => CallAsync<BudgetGrant>("RequestBudget", new { contextId, deltaTokens, reason }, ct);

    public Task<BudgetState> GetBudgetAsync(string contextId, CancellationToken ct = default)
        => CallAsync<BudgetState>("GetBudget", new { contextId }, ct);

    /// <summary>
    /// Sets the context's LLM silence mode and returns the mode the server
    /// reports back (falling back to the requested one).
    /// </summary>
    /// <param name="llmSilence">Omit for the default-visible mode, or one of the
    /// protocol's three explicit mode strings (primary_hidden / memory_summary /
    /// interactive_stream). See docs/design/context-llm-silence.md.</param>
    public async Task<string> SetLlmSilenceAsync(
        string contextId, string llmSilence, CancellationToken ct = default)
    {
        var el = await CallAsync("SetLlmSilence", new { contextId, llmSilence }, ct);
        // When the server omits the field or sends null, the requested mode is returned. The
        // result may then echo the request instead of confirming it.
        return el.TryGetProperty("llmSilence", out var s) ? s.GetString() ?? llmSilence : llmSilence;
    }

    public Task<NotifyAgentSettings> GetAgentSettingsAsync(CancellationToken ct = default)
        => CallAsync<NotifyAgentSettings>("GetAgentSettings", new { }, ct);

    public Task UpdateParticipantProfileAsync(string contextId, string? participantId = null, string? nickname = null, string? routingNote = null, CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?> { ["contextId"] = contextId };
        if (!string.IsNullOrEmpty(participantId)) payload["participantId"] = participantId;
        // nickname and routingNote are omitted only when null. An empty string is still sent,
        // unlike participantId, which is dropped when empty.
        if (nickname != null) payload["nickname"] = nickname;
        if (routingNote != null) payload["routingNote"] = routingNote;
        return CallAsync("UpdateParticipantProfile", payload, ct);
    }

    public Task UpdateSidePanelAsync(string contextId, int? badge = null, string? title = null, bool refresh = false, CancellationToken ct = default)
        // Zero badge is an explicit clear, never an ordinary nil. BuildSideUnreadEvent
        // validates clear_badge against the legacy badge field, so sending badge=0
        // would otherwise be rejected.
        => CallAsync("UpdateSidePanel", BuildUpdateSidePanelPayload(contextId, badge, title, refresh), ct);

    /// <summary>Builds the strict host badge request. Keeps the public method
    /// one canonical call, while tests can inspect badge-clear requests as a
    /// host-owned event rather than an Agent body patch.</summary>
    internal static Dictionary<string, object?> BuildUpdateSidePanelPayload(
        string contextId, int? badge, string? title, bool refresh)
    {
        var payload = new Dictionary<string, object?> { ["contextId"] = contextId };
        if (badge is int n)
        {
            // Zero and negative values both become an explicit clear, and in that case badge
            // itself is never sent. Examples: badge 0 or -2 gives {contextId, clearBadge:true};
            // badge 3 gives {contextId, badge:3}; a null badge sends neither key.
            if (n <= 0) payload["clearBadge"] = true;
            else payload["badge"] = n;
        }
        // An empty title is omitted, not sent as "". Refresh is written only when true, so false
        // and absent look the same on the wire.
        if (!string.IsNullOrEmpty(title)) payload["title"] = title;
        if (refresh) payload["refresh"] = true;
        return payload;
    }

    public Task<PanelTicket> VerifyPanelTicketAsync(string ticket, CancellationToken ct = default)
        => CallAsync<PanelTicket>("VerifyPanelTicket", new { ticket }, ct);

    // ---------- LLM 真实推理 ----------
    private sealed record ModelsResult(IReadOnlyList<ModelInfo> Models);

    /// <summary>ServiceLayer 当前授权的 LLM 模型清单(成员仅见自己被授权的)。</summary>
    public async Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct = default)
        => (await CallAsync<ModelsResult>("ListModels", new { }, ct)).Models;

    /// <summary>
    /// 以用户的身份跑一次 chat completion(ApiAdapter 的 authType=3 端点)。返回模型文本
    /// (优先取聚合后的正文 content,无则回落 reasoning)--要看推理过程用
    /// <see cref="InvokeModelFullAsync"/>。
    /// </summary>
    /// <remarks>会话绑定:ServiceLayer 以 (act_as, context_id) 二元组为 key,首次调用
    /// 向调用方原连接签发带 30 分钟 TTL 的 10 位 session key 并在响应里附带,之后调用
    /// 会拿到续期后的同一个 key。AgentHost 把响应原样转发、无需理解。
    /// </remarks>
    public async Task<string> InvokeModelAsync(InvokeModelParams p, CancellationToken ct = default)
    {
        // This is the non-streaming payload, and only text is read. A missing or null text returns
        // "", not an error.
        var el = await CallAsync("InvokeModel", p.ToPayload(false), ct);
        return el.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
    }

    /// <summary>Same call as <see cref="InvokeModelWithToolsAsync"/>: text plus
    /// finish reason, tool calls, request id, usage, thinking and evidence.</summary>
    public Task<InvokeModelResult> InvokeModelFullAsync(InvokeModelParams p, CancellationToken ct = default)
        => InvokeModelWithToolsAsync(p, ct);

    public async Task<InvokeModelResult> InvokeModelWithToolsAsync(InvokeModelParams p, CancellationToken ct = default)
    {
        var el = await CallAsync("InvokeModel", p.ToPayload(false), ct);
        var text = el.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
        // finish stays null unless the field is a JSON string, while text falls back to "" for a
        // missing or null field. Callers therefore test finish for null but text for empty.
        var finish = el.TryGetProperty("finish", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
        // Each tool call field defaults to "" when absent or JSON null. A present field of another
        // kind, such as a number or an object, makes GetString throw. ToList materializes the
        // calls now instead of keeping a lazy query over the element.
        IReadOnlyList<ModelToolCall> toolCalls = el.TryGetProperty("toolCalls", out var tc) && tc.ValueKind == JsonValueKind.Array
            ? tc.EnumerateArray().Select(c => new ModelToolCall(
                c.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                c.TryGetProperty("arguments", out var a) ? a.GetString() ?? "" : "",
                c.TryGetProperty("callId", out var id) ? id.GetString() ?? "" : "")).ToList()
            : Array.Empty<ModelToolCall>();
        // thinking follows the finish rule: null unless the server sent a string.
        var thinking = el.TryGetProperty("thinking", out var th) && th.ValueKind == JsonValueKind.String ? th.GetString() : null;
        return new InvokeModelResult(text, finish, toolCalls, ReadRequestId(el), ModelUsage.Read(el), thinking, InvokeEvidence.Read(el));
    }

    /// <summary>Streams the model's chunks as they arrive; stops after the
    /// chunk marked final.</summary>
    public async IAsyncEnumerable<InvokeModelChunk> StreamInvokeModelAsync(InvokeModelParams p, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Reading stops at the first chunk marked final; anything the connection would yield after
        // it is not consumed. If no chunk is ever final, the loop ends only when the connection
        // stream ends.
        await foreach (var el in _conn.StreamCallAsync("InvokeModel", p.ToPayload(true), ct))
        {
            var chunk = JsonSerializer.Deserialize<InvokeModelChunk>(el, Wire.Json)!;
            yield return chunk;
            if (chunk.IsFinal) yield break;
        }
    }

    public async Task<string> InvokeModelStreamTextAsync(InvokeModelParams p, Action<InvokeModelChunk>? onChunk = null, CancellationToken ct = default)
        => (await InvokeModelStreamFullAsync(p, onChunk, ct)).Text;

    public Task<StreamedInvokeResult> InvokeModelStreamFullAsync(InvokeModelParams p, Action<InvokeModelChunk>? onChunk = null, CancellationToken ct = default)
        => AggregateStreamAsync(StreamInvokeModelAsync(p, ct), onChunk);

    /// <summary>Collects a chunk stream into content and reasoning text; a chunk
    /// carrying an error is raised as <see cref="HarborAgentException"/>.</summary>
    internal static async Task<StreamedInvokeResult> AggregateStreamAsync(IAsyncEnumerable<InvokeModelChunk> chunks, Action<InvokeModelChunk>? onChunk)
    {
        var sb = new StringBuilder();
        var rsn = new StringBuilder();
        InvokeEvidence? evidence = null;
        string? requestId = null;
        await foreach (var chunk in chunks)
        {
            // Only a Phase of exactly "reasoning" goes to the reasoning buffer. Every other phase,
            // including null, is appended to content.
            if (chunk.Delta is { } delta)
                (chunk.Phase == "reasoning" ? rsn : sb).Append(delta);
            // A later evidence block replaces an earlier one, and so does a later non-empty
            // request id. The last chunk carrying each value wins.
            if (chunk.Evidence is { } ev) evidence = ev;
            if (!string.IsNullOrEmpty(chunk.RequestId)) requestId = chunk.RequestId;
            onChunk?.Invoke(chunk);
            // onChunk sees the error chunk before the throw. Any delta on that chunk has already
            // been appended, but the gathered text is discarded with the exception. An error chunk
            // ends aggregation whether or not it is marked final.
            if (chunk.Error is { } error)
                throw new HarborAgentException(error, chunk.Retryable, chunk.TaskTimeoutSec, chunk.RequestId, chunk.AvailableModels,
                    null, null, null, null, chunk.ModelRef, chunk.ServedModelRef, chunk.RefusedBy, chunk.UpstreamCode);
        }
        // Content is "" when no delta arrived, but reasoning is null rather than empty, so a
        // caller can tell "no reasoning" from "empty reasoning text".
        return new StreamedInvokeResult(sb.ToString(), rsn.Length == 0 ? null : rsn.ToString(), evidence, requestId);
    }

    // ---------- 能力型 mesh 制品 ----------

    /// <summary>重排序补强(ADR-10):按本模型自己的 top_n 语义给每个 document 打一个
    /// 与其分数等长、顺序一致的 0.0 到 1.0 相关性分数。给 top_n 本身不在 InvokeParams
    /// 的白名单里——见 InvokeParams 顶部的补强注释。</summary>
    private sealed record RerankResult(IReadOnlyList<double> Scores);

    /// <summary>ServiceLayer 当前可用的重排序模型。</summary>
    private sealed record RerankModelsResult(IReadOnlyList<RerankModelInfo> Models);

    private sealed record ImageModelsResult(IReadOnlyList<ImageModelInfo> Models);

    private sealed record EmbeddingModelsResult(IReadOnlyList<EmbeddingModelInfo> Models);

    /// <summary>ServiceLayer 当前可用的向量化模型清单。</summary>
    public async Task<IReadOnlyList<EmbeddingModelInfo>> ListEmbeddingModelsAsync(CancellationToken ct = default)
        => (await CallAsync<EmbeddingModelsResult>("ListEmbeddingModels", new { }, ct)).Models;

    /// <summary>ServiceLayer 当前可用的重排序模型清单。</summary>
    public async Task<IReadOnlyList<RerankModelInfo>> ListRerankModelsAsync(CancellationToken ct = default)
        => (await CallAsync<RerankModelsResult>("ListRerankModels", new { }, ct)).Models;

    /// <summary>
    /// Harbor-owned local /v1/rerank capability. ContextId scopes scheduler
    /// identity; non-local transports refuse before invocation.
    /// </summary>
    public async Task<IReadOnlyList<double>> RerankAsync(
        string query, IReadOnlyList<string> documents,
        bool lowPriority = false, string? contextId = null, CancellationToken ct = default,
        string? modelRef = null)
        => (await CallAsync<RerankResult>("InvokeRerank",
            new { query, documents, lowPriority, contextId, modelRef }, ct)).Scores;

    /// <summary>"harbor.generate-image" lists separately from chat GenerateText.</summary>
    public async Task<IReadOnlyList<ImageModelInfo>> ListImageModelsAsync(CancellationToken ct = default)
        => (await CallAsync<ImageModelsResult>("ListImageModels", new { }, ct)).Models;

    /// <summary>BYOK / local queue observability summary -- resolves a model_ref
    /// identity the same way invoke scheduling does, without invoking anything.</summary>
    public Task<ModelQueueInfo> QueryModelQueueAsync(string modelRef, CancellationToken ct = default)
        => CallAsync<ModelQueueInfo>("QueryModelQueue", new { modelRef }, ct);

    public Task<PinnedEvidence> PinInvokeEvidenceAsync(string requestId, string? note = null, CancellationToken ct = default)
    {
        // A blank or whitespace-only note is omitted, as is a null one.
        var payload = new Dictionary<string, object?> { ["requestId"] = requestId };
        // Containment pins over
        // already-recorded evidence may carry an audit note naming why (the
        // containment decision's own note). Omitted when absent, so existing
        // pin behavior stays byte-unchanged.
        if (!string.IsNullOrWhiteSpace(note)) payload["note"] = note;
        return CallAsync<PinnedEvidence>("PinInvokeEvidence", payload, ct);
    }

    /// <summary>ApiAdapter image-generation endpoint. <paramref name="body"/> is passed through verbatim;
    /// contextId binds the call into the visible chat (image_generation.succeeded).
    /// Long-running: uses the image-call timeout (AGENTHOST_CALL_IMAGE_TIMEOUT_SECS,
    /// default 1800), not the outer chat 600s.</summary>
    public async Task<ImageResult> GenerateImageAsync(string modelRef, JsonElement body, Guid? contextId = null, CancellationToken ct = default)
        => ImageResult.Read(await CallAsync("InvokeImage", BuildImagePayload(modelRef, body, contextId), ct,
            timeout: AgentConnection.ImageCallTimeout));

    /// <summary>ApiAdapter image-edit endpoint (multipart on the provider side; sent as base64 JSON here).
    /// Fields/urls stay user-owned; contextId binds the visible transcript event.
    /// Long-running: image-call timeout (see <see cref="GenerateImageAsync"/>).</summary>
    public async Task<ImageResult> EditImageAsync(string modelRef, ImageEditRequest req, Guid? contextId = null, CancellationToken ct = default)
        => ImageResult.Read(await CallAsync("InvokeImageEdit", BuildImageEditPayload(modelRef, req, contextId), ct,
            timeout: AgentConnection.ImageCallTimeout));

    /// <summary>Host-native secrecy-support verdicts for the automatic failback
    /// gate: only ids
    /// verified end-to-end to passthrough their declared Secret markers. An
    /// unknown/undeclared id is absent from the answer (conservative default).
    /// Where ids are omitted the service answers with its name snapshot alone,
    /// never blindly granting anything.</summary>
    public async Task<SecrecySupportResult> QuerySecrecySupportAsync(IEnumerable<string>? toolIds = null,
        IEnumerable<string>? agentIds = null, CancellationToken ct = default)
        => await CallAsync<SecrecySupportResult>("QuerySecrecySupport",
            new { toolIds = toolIds?.ToArray(), agentIds = agentIds?.ToArray() }, ct);

    /// <summary>Builds the literal GenerateImage wire shape for tests. Mobile
    /// render context is Host-owned, so no override overload is exposed.</summary>
    internal static Dictionary<string, object?> BuildImagePayload(string modelRef, JsonElement body, Guid? contextId)
    {
        // contextId is added only when given, so a call without one carries just modelRef and
        // body; body is always written.
        var payload = new Dictionary<string, object?> { ["modelRef"] = modelRef };
        if (contextId is { } c) payload["contextId"] = c;
        payload["body"] = body;
        return payload;
    }

    /// <summary>Builds the literal EditImage wire shape for tests; no endpoint
    /// override and no mask field unless a caller explicitly supplied one.</summary>
    internal static Dictionary<string, object?> BuildImageEditPayload(
        string modelRef, ImageEditRequest req, Guid? contextId)
    {
        var payload = new Dictionary<string, object?> { ["modelRef"] = modelRef };
        if (contextId is { } c) payload["contextId"] = c;
        payload["fields"] = req.Fields; payload["images"] = req.Images;
        // The mask key is present only when the request supplied one; a null mask is not sent as
        // JSON null.
        if (req.Mask is not null) payload["mask"] = req.Mask;
        return payload;
    }

    // ---------- 嵌入向量 ----------

    /// <summary>
    /// 为一批文本批量产出嵌入向量(ServiceLayer → ApiAdapter /embedding,越权网关如
    /// LlamaCppHost 本机桥会跨子网转调)。返回顺序与输入 texts 的一一对应。
    /// </summary>
    /// <remarks>
    /// <paramref name="contextId"/> 可选——已验证可以完全省略(2026-06-09,
    /// 纯本地直调网关,mystery-realtime-cross-agent-text-requests.md §5.2):成功时
    /// 静默落到服务端的 none_bound 分支(没有可绑定的上下文产物),此时返回体干脆带
    /// 不带 contextBinding 这个字段都行。
    /// </remarks>
    public async Task<IReadOnlyList<float[]>> InvokeEmbeddingAsync(string modelRef, IEnumerable<string> texts, string? contextId = null, CancellationToken ct = default)
    {
        var el = await CallAsync("InvokeEmbedding", new { modelRef, contextId, texts }, ct);
        // A non-array entry becomes an empty vector instead of being skipped, which keeps
        // positions aligned with the input texts. A non-numeric value inside a vector makes
        // GetSingle throw. A missing embeddings field gives an empty list.
        return el.TryGetProperty("embeddings", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Select(x => x.GetSingle()).ToArray() : Array.Empty<float>()).ToList()
            : new List<float[]>();
    }

    /// <summary>
    /// BGE-M3 sparse output (2026-06-12 follow-up): lexical/term weight vectors as
    /// [[index, value] ...] per input text. Empty array when the serving model did
    /// not produce sparse (dense-only model) -- see
    /// SOLMEVIA/Harbor.ServiceLayer/Handlers.cs AgentInvokeEmbedding.
    /// </summary>
    public async Task<IReadOnlyList<SparseVector>> InvokeEmbeddingSparseAsync(string modelRef, IEnumerable<string> texts, string? contextId = null, CancellationToken ct = default)
    {
        var el = await CallAsync("InvokeEmbedding", new { modelRef, contextId, texts }, ct);
        // A missing or non-array sparse field gives an empty list, not null. This reader therefore
        // cannot tell "not produced" from "no texts".
        if (!el.TryGetProperty("sparse", out var arr) || arr.ValueKind != JsonValueKind.Array) return Array.Empty<SparseVector>();
        return ReadSparse(arr);
    }

    /// <summary>
    /// One invoke, both representations (dense experiment 2026-06-12): the
    /// response's kind says "dense", "sparse" or "dense+sparse" and the arrays
    /// that are absent come back null. <see cref="InvokeEmbeddingAsync"/> and
    /// <see cref="InvokeEmbeddingSparseAsync"/> remain the kind-strict single
    /// readers -- only those two fail closed on a missing array.
    /// </summary>
    public async Task<EmbeddingResult> InvokeEmbeddingFullAsync(string modelRef, IEnumerable<string> texts, string? contextId = null, CancellationToken ct = default)
    {
        var el = await CallAsync("InvokeEmbedding", new { modelRef, contextId, texts }, ct);
        // Here an absent array stays null instead of becoming empty, so the caller can see which
        // representations the server produced.
        var emb = el.TryGetProperty("embeddings", out var e0) && e0.ValueKind == JsonValueKind.Array
            ? e0.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Select(x => x.GetSingle()).ToArray()
                : Array.Empty<float>()).ToList()
            : null;
        var sp = el.TryGetProperty("sparse", out var s0) && s0.ValueKind == JsonValueKind.Array
            ? ReadSparse(s0)
            : null;
        // dim and count default to 0 when absent or not numbers. GetInt32 throws on a number with
        // a fraction or one outside the int range.
        return new EmbeddingResult(
            el.TryGetProperty("kind", out var k0) && k0.ValueKind == JsonValueKind.String ? k0.GetString() : null,
            emb, sp,
            el.TryGetProperty("dim", out var d0) && d0.ValueKind == JsonValueKind.Number ? d0.GetInt32() : 0,
            el.TryGetProperty("count", out var c0) && c0.ValueKind == JsonValueKind.Number ? c0.GetInt32() : 0,
            ModelUsage.Read(el));
    }

    /// <summary>The wire shape InvokeEmbedding documents for sparse output:
    /// each element is an object with parallel `indices` and `values` arrays --
    /// one element per input text; a non-object element reads as null.</summary>
    private static List<SparseVector> ReadSparse(JsonElement arr) =>
        arr.EnumerateArray().Select(v =>
            v.ValueKind == JsonValueKind.Object
                ? new SparseVector(
                    v.GetProperty("indices").EnumerateArray().Select(x => x.GetUInt32()).ToArray(),
                    v.GetProperty("values").EnumerateArray().Select(x => x.GetSingle()).ToArray())
                : null!).ToList();

    // ---------- 名字簿 / 联系人 ----------
    /// <summary>批量解析名+姓:返回顺序与 refs 一一对应。缺项(null)表示名字簿无此条,是正常结果;传输/校验错误抛异常。</summary>
    public async Task<IReadOnlyList<ResolvedName>> ResolveNamesAsync(string contextId, IEnumerable<NameRef> refs, bool includeDetails = false, CancellationToken ct = default)
        => (await CallAsync<ResolveResult>("ResolveNames", new { contextId, refs, includeDetails }, ct)).Results;

    private sealed record ResolveResult(IReadOnlyList<ResolvedName> Results);

    // ---------- 身份目录 / 用户身份 ----------
    /// <summary>
    /// 分页浏览与搜索名字簿(user,必含 account)与单位树(department)。空查询即全库
    /// 浏览;domain 限定按构建请求中的域名搜索;includeDepartments 为 true 时 users
    /// 分区含子单位成员。Examples: docs/examples/mobile-protocol/read-only-requests.json
    /// 的 QueryDirectory 样例;返回形状见 ListMyContextsAsync 的锚文件说明。
    /// </summary>
    public Task<DirectoryResult> QueryDirectoryAsync(string kind, string? query = null, bool includeDepartments = false, string? parentDeptId = null, int limit = 50, CancellationToken ct = default)
        => CallAsync<DirectoryResult>("QueryDirectory", new { kind, query, includeDepartments, parentDeptId, limit }, ct);

    // ---------- 新建上下文:收件人自动解析 ----------
    private sealed record ContextsResult(IReadOnlyList<ContextRow> Contexts);

    /// <summary>本 agent 的 act_as 调用方的会话列表,最近活动优先:不经会话上下文白名单。
    /// withUserId 非空时改为桥接对应到某个
    /// 真人用户的 AI(actor_id = withUserId)的 direct 会话。长列表分页见
    /// <see cref="ContextRow"/> 的说明。
    /// </summary>
    public async Task<IReadOnlyList<ContextRow>> ListMyContextsAsync(string? withUserId = null, CancellationToken ct = default)
        => (await CallAsync<ContextsResult>("ListMyContexts", new { withUserId }, ct)).Contexts;

    /// <summary>离开自己已加入的会话。有人离开后会话仍继续(可写);最后
    /// 一个人型成员离开(未写 llm_participants 的只读群除外,§A5)即隐式 close。未加入
    /// 返回 ServiceError.NOT_FOUND("not_a_participant",403)。Examples:
    /// docs/examples/mobile-protocol 的 LeaveContext 样例。
    /// </summary>
    public Task LeaveContextAsync(string contextId, string? reason = null, CancellationToken ct = default, string? participantId = null)
    {
        // `participantId` scopes the leave to the caller's own channel row;
        // null/absent keeps the pre-identity caller-wide behavior byte-unchanged.
        var payload = new Dictionary<string, object?> { ["contextId"] = contextId, ["reason"] = reason };
        // reason is always written, as null when absent; participantId is omitted when null or
        // empty.
        if (!string.IsNullOrEmpty(participantId)) payload["participantId"] = participantId;
        return CallAsync("LeaveContext", payload, ct);
    }

    /// <summary>关闭会话:清零低层写关口并把会话置为 closed,需要与上一轮同一个显式的本地
    /// Agent 了解选择;self 可关闭自己记录于或归属于的会话,stranger/no user 确定拒绝,
    /// 未获转发能力返回 suspended。
    /// </summary>
    public Task CloseContextAsync(string contextId, string? reason = null, CancellationToken ct = default)
        => CallAsync("CloseContext", new { contextId, reason }, ct);

    // ---------- 用户身份第一层 ----------

    /// <summary>当前 agent 上下文能否发起用户身份卡片(face 无条件 true:它本就是人,只需
    /// 仍有可用的绑定人上下文;ServiceError.UNAVAILABLE("identity_not_bound") 表示
    /// 本 agent 未绑定。
    /// </summary>
    public async Task<bool> CanFetchUserIdentityAsync(CancellationToken ct = default)
    {
        var el = await CallAsync("CanFetchUserIdentity", new { }, ct);
        // Only a literal JSON true allows. A missing field, false, or any other kind reads as
        // false.
        return el.TryGetProperty("allow", out var a) && a.ValueKind == JsonValueKind.True;
    }

    /// <summary>向被询问人发起身份卡片:非阻塞,立即返回 pending 的 requestId。
    /// 卡片挂在 agentParticipantId(必须是本 actAs 调用方的合法成员);决定产生
    /// IdentityConsentDecided 事件(经现有控制块推送)或过期为 rejected —— 绑定人
    /// 断开连接不产生 rejected 决定,只影响渲染。footprint 为空(本功能没有写状
    /// 态)。reason 为空/blank → ServiceError;约束同 InvokeModelAsync 的 session
    /// 所有权。
    /// </summary>
    public async Task<IdentityConsentPending> RequestUserIdentityAsync(
        string contextId, string agentParticipantId, string userId, string reason, CancellationToken ct = default, string? requestId = null)
    {
        // v1.2 split read + write plane: `identity.fetch.request` =
        // RequestUserIdentity (binding-key gate). requestId is minted
        // here and authenticated in the payload, caller-continuable.
        requestId ??= Guid.NewGuid().ToString("n");
        // requestId is always sent, so the server sees the same id the caller can later continue
        // with.
        var payload = new Dictionary<string, object?>
        {
            ["requestId"] = requestId,
            ["contextId"] = contextId, ["agentParticipantId"] = agentParticipantId, ["userId"] = userId, ["reason"] = reason,
        };
        var el = await CallAsync("RequestUserIdentity", payload, ct);
        // Each field falls back when it is absent or not a string, to the id that was sent and to
        // "pending". A missing or unparseable expiresAt takes now plus 24 hours, computed locally
        // and not confirmed by the server.
        return new IdentityConsentPending(
            el.TryGetProperty("requestId", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : requestId,
            el.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "pending",
            el.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.String && e.TryGetDateTimeOffset(out var x)
                ? x : DateTimeOffset.UtcNow.AddHours(24));
    }

    // ---------- v1.2: on-demand wait helper (caller-continued sub-wait) ----------

    /// <summary>
    /// v1.2 caller-continued sub-wait: issue the call and wait in ONE caller
    /// action. Returns the typed decision when the caller is still alive to
    /// receive it (the v1.1 relay closes the silent gap on the next tool
    /// call's membership/proof Recheck). Never states "the Person has not
    /// decided" on timeout/disconnect — raises an inspectable error; the
    /// bounded continuation window (24h card TTL) is the fallback.
    /// </summary>
    public async Task<UserIdentityDecision> RequestUserIdentityAndWaitAsync(
        string contextId, string agentParticipantId, string userId, string reason, TimeSpan timeout,
        CancellationToken ct = default, string? requestId = null)
    {
        // The id is fixed here rather than left to RequestUserIdentityAsync, so the waiter key and
        // the id sent on the wire are the same string. The "n" format gives 32 hex digits with no
        // hyphens.
        requestId ??= Guid.NewGuid().ToString("n");
        // RunContinuationsAsynchronously stops whoever completes this source (the connection
        // delivering the decision) from running the rest of this method inline on its own thread.
        var tcs = new TaskCompletionSource<UserIdentityDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the request is sent, so a decision pushed back on the
        // connection right after the request lands still finds a completion source. Registering it
        // afterwards could let that decision pass unobserved. A repeated requestId replaces any
        // earlier waiter under the same key. The finally block removes the entry on every exit
        // path, including a throw from the request call itself.
        _conn.IdentityWaiters[requestId] = tcs;
        try
        {
            await RequestUserIdentityAsync(contextId, agentParticipantId, userId, reason, ct, requestId);
            // The timer starts only after the request call has returned. The request round trip
            // therefore does not count against timeout; the wait for the decision alone gets the
            // full span.
            using var timerCts = new CancellationTokenSource(timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timerCts.Token);
            // Either the caller token or the timer cancels the waiter. The using declarations
            // dispose in reverse order: the registration first, then the linked source, then the
            // timer. No callback can therefore fire against a disposed source once the method
            // leaves.
            await using var reg = linked.Token.Register(() => tcs.TrySetCanceled(linked.Token));
            // Only a timer expiry while the caller token is still live becomes a TimeoutException.
            // A caller cancellation, including one that races the timer, propagates as
            // OperationCanceledException. Either way the request itself is not withdrawn here.
            try { return await tcs.Task; }
            catch (OperationCanceledException) when (timerCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // decision_not_awaited_by_caller: NEVER state the Person has
                // not decided. Raise inspectable so the caller re-asks later
                // within the bounded continuation window.
                throw new TimeoutException($"no decision for identity request {requestId} within {timeout}; the card is still open in Harbor");
            }
        }
        finally { _conn.IdentityWaiters.TryRemove(requestId, out _); }
    }

    /// <summary>job.delivery.complete(session-outbox v1): AgentHost reports the
    /// foreground invocation's REAL terminal disposition after output
    /// synchronization. Used when Codex silently drops its MCP POST so the
    /// request never arrives; controller treats extra signals as no-ops.</summary>
    public Task AckDeliveryAsync(string contextId, long changeSeq, CancellationToken ct = default)
        => CallAsync("AckDelivery", new { contextId, changeSeq }, ct);

    /// <summary>Convenience for callers that know their participantId
    /// (Harbox): ensures the ack binds to the right tab head (a
    /// server-side last-seen CAS stops one tab from consuming another's
    /// delivery).</summary>
    public Task AckDeliveryAsync(string contextId, long changeSeq, string? participantId, CancellationToken ct = default)
    {
        // With a null or empty participantId this overload sends the same keys as the two-argument
        // one.
        var payload = new Dictionary<string, object?> { ["contextId"] = contextId, ["changeSeq"] = changeSeq };
        if (!string.IsNullOrEmpty(participantId)) payload["participantId"] = participantId;
        return CallAsync("AckDelivery", payload, ct);
    }

    /// <summary>job.delivery.reminder.schedule(session-outbox v1 C3): a deadline
    /// reminder only wakes the agent. P4 later resolves "did the agent continue
    /// or close" against the request's unified obligation/commitment state, never
    /// a standalone RequestPurpose column.</summary>
    public async Task<(string ReminderId, DateTimeOffset DueAt)> ScheduleReminderAsync(
        string contextId, TimeSpan delay, string payload, string? participantId = null, CancellationToken ct = default)
    {
        // delaySec carries fractional seconds: 1500 ms sends 1.5, two minutes sends 120. The value
        // is passed through as is, whatever its sign.
        var r = await CallAsync<ScheduleReminderResult>("ScheduleReminder",
            new { contextId, delaySec = delay.TotalSeconds, payload, participantId }, ct);
        return (r.ReminderId, r.DueAt);
    }

    private sealed record ScheduleReminderResult(string ReminderId, DateTimeOffset DueAt);

    /// <summary>job.proposal.resolve(session-outbox v1): settle a non-caller
    /// mandatory labor/recipient proposal that is not going to be delegated.
    /// Only the settlement commands may produce the new terminal dispositions
    /// (rejected/failed/expired) -- control.request itself stays unlabeled.</summary>
    public Task ResolveProposalAsync(string contextId, string proposalId, string action, string? reason = null, CancellationToken ct = default)
        => CallAsync("ResolveProposal", new { contextId, proposalId, action, reason }, ct);

    /// <summary>job.proposal.delegate: reuse the same proposal when truthful
    /// labor or recipient control moves to another participant. Allowed only
    /// while every blocking member has not heard; retains a bounded old-sender
    /// corridor (service layer: another safe participant settles; one
    /// participant cannot turn the old head into a deadlock).</summary>
    public Task DelegateProposalAsync(string contextId, string proposalId, string participantId, CancellationToken ct = default)
        => CallAsync("DelegateProposal", new { contextId, proposalId, participantId }, ct);

    // ---------- 3 模式打包 ----------

    /// <summary>
    /// 申请/取回一把 session key:按
    /// (actAs, component, contextId, sessionId, ttlSec) 幂等。ttlSec==0 用
    /// AGENTHOST_SESSION_KEY_DEFAULT_TTL_SECS(秒,默认 1800);过期后本调用视为新会话
    /// 重签一把并改写 data/session-key-registry.json。component/contextId/
    /// sessionId 必填非空;无本地转发目标返回 ServiceError。
    /// </summary>
    /// <param name="presetRef">explicit per-use override
    /// (ServiceLayer/agent-presets.json); null = server default (omitted so
    /// byte-compatible with pre-v0.58a callers).</param>
    public Task<KeyIssue> RequestSessionKeyAsync(string component, string contextId, string sessionId, int ttlSec = 0, string? presetRef = null, CancellationToken ct = default)
        => CallAsync<KeyIssue>("RequestSessionKey",
            new { component, contextId, sessionId, ttlSec = ttlSec > 0 ? (int?)ttlSec : null, presetRef }, ct);

    /// <summary>Resolves the adapter's current AgentInstance ServiceAddr for
    /// an existing valid session key, without renewing it or changing its
    /// (context_id, session_id) identity. The "local:" resolved address is a
    /// managed-transport adapter route, not a browser-connect URL; browser/browser-family
    /// composers must not embed it in connect links. Ordinary callers keep
    /// <see cref="RequestSessionKeyAsync"/> unchanged.</summary>
    public async Task<string> ResolveSessionInstanceAsync(string key, CancellationToken ct = default)
        => (await CallAsync<KeyIssue>("ResolveSessionInstance", new { key }, ct)).InstanceAddr ?? "";

    /// <summary>依会话钥语义撤销该 key(仅 key 的创建者可撤销):移除映射并触发转发撤销清理(keyvaultConsumer
    /// agent 侧钩子;nil/keyvault-dlopen 还原为 no-op)。控制块流关闭时 ServiceLayer
    /// 会自动撤销本身份名下映射(ServiceLayer/Harbor.ServiceLayer/Handlers.cs,
    /// _revokeOnDisconnect)。</summary>
    public Task RevokeSessionKeyAsync(string key, CancellationToken ct = default)
        => CallAsync("RevokeSessionKey", new { key }, ct);

    /// <summary>
    /// 经 <see cref="RequestSessionKeyAsync"/> 申请 key,按结果起对应 action(默认 adapter,
    /// Solmevia.Agent RFC 2026-06-10), :20127 握手 banner,流畅模式下起 keepalive,shell-free
    /// 组合恢复 cmd,经 AgentHost 通知送出(调用方控制);退出时 <c>Dispose</c> 释放。
    /// </summary>
    public Task<ManagedSession> OpenSessionAsync(string contextId, IEnumerable<string>? features = null,
        int durationSec = 0, string? description = null, int keepaliveIntervalSec = 0,
        CancellationToken ct = default)
        => ManagedSession.OpenAsync(this, contextId, features, durationSec, description, keepaliveIntervalSec, ct);
}
