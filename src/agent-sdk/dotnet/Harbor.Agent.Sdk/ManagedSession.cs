/*
 * Keeps a server session alive for the lifetime of one object. OpenAsync calls session_create,
 * reads sessionId, remainingSec and expiresAt, picks a renewal interval and hands them to the
 * private constructor, which starts the keepalive loop at once. The loop and SetExpiryAsync both
 * call session_set-expiry and refresh ExpiresAt, and the exec, query and file methods forward to
 * named tools with the stored contextId and sessionId. DisposeAsync cancels and awaits the loop
 * before sending session_close, so no renewal runs after the close. The rest is the Manifest data
 * model, whose JsonIgnore attributes drop default or null members when serialized, with SdkBuild
 * supplying its default SDK version.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>托管会话：打开时创建、dispose 时关闭；
/// OpenAsync 创建会话并按剩余时长的一半起一个保活任务，DisposeAsync 立即关 + 取消保活（防泄漏）。
///   await using var session = await ManagedSession.OpenAsync(client, contextId, features: ["python"]);</summary>
public sealed class ManagedSession : IAsyncDisposable
{
    private readonly AgentClient _client;
    /// <summary>
    /// Cancelled only in DisposeAsync; its token is the one the keepalive loop waits on.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Kept so DisposeAsync can await the loop before closing the session.
    /// </summary>
    private readonly Task _keepalive;
    /// <summary>
    /// Null when OpenAsync got durationSec ≤ 0; every keepalive renewal sends this value, so in
    /// that case it sends null.
    /// </summary>
    private readonly int? _durationSec;
    /// <summary>
    /// 0 until the first DisposeAsync swaps in 1.
    /// </summary>
    private int _disposed;

    /// <summary>上下文 id（供执行工具 contextId 入参）。</summary>
    public string ContextId { get; }
    /// <summary>会话 id。</summary>
    public string SessionId { get; }
    /// <summary>当前过期时间（创建/续期后更新）。</summary>
    public string? ExpiresAt { get; private set; }

    private ManagedSession(AgentClient client, string contextId, string sessionId, string? expiresAt,
        int? durationSec, int keepaliveIntervalSec)
    {
        _client = client;
        ContextId = contextId;
        SessionId = sessionId;
        ExpiresAt = expiresAt;
        _durationSec = durationSec;
        // Started here without awaiting; the loop's first await is the delay, so the constructor
        // returns at once and the first renewal comes one interval after open.
        _keepalive = KeepaliveLoopAsync(keepaliveIntervalSec, _cts.Token);
    }

    /// <summary>创建我所参与上下文的会话（features 为数组，例如 ["python"]）。</summary>
    public static async Task<ManagedSession> OpenAsync(
        AgentClient client, string contextId, IEnumerable<string>? features = null,
        int durationSec = 0, string? description = null, int keepaliveIntervalSec = 0,
        CancellationToken ct = default)
    {
        // A durationSec ≤ 0 goes out as null; features and description may also be null.
        var created = await client.ExecuteToolAsync(contextId, "session_create",
            new { contextId, features, durationSec = durationSec > 0 ? durationSec : (int?)null, description }, ct: ct);
        // A missing or non-string sessionId throws with code session_create_no_id.
        var sid = Str(created, "sessionId") ?? throw new HarborAgentException("session_create_no_id");
        // If remainingSec is absent or not an Int32, this falls back to durationSec when positive,
        // else 3600. With 3600 the interval becomes 1800 s, with 40 it becomes 30 s, and a
        // positive keepaliveIntervalSec overrides both.
        var remaining = Int(created, "remainingSec", durationSec > 0 ? durationSec : 3600);
        // 半程续期：max(30, remainingSec/2)。
        var keepalive = keepaliveIntervalSec > 0 ? keepaliveIntervalSec : Math.Max(30, remaining / 2);
        return new ManagedSession(client, contextId, sid, Str(created, "expiresAt"),
            durationSec > 0 ? durationSec : (int?)null, keepalive);
    }

    /// <summary>保活循环：每 intervalSec 续期一次；某一轮失败就跳过等下一轮。</summary>
    private async Task KeepaliveLoopAsync(int intervalSec, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancellation makes the delay throw OperationCanceledException, which the outer
                // catch treats as the normal end.
                await Task.Delay(TimeSpan.FromSeconds(intervalSec), ct);
                try
                {
                    // Only HarborAgentException is swallowed per round. Other exceptions end the
                    // loop and surface only when DisposeAsync awaits it, where they are discarded.
                    var e = await _client.ExecuteToolAsync(ContextId, "session_set-expiry",
                        new { sessionId = SessionId, durationSec = _durationSec }, ct: ct);
                    var exp = Str(e, "expiresAt");
                    // A reply without a string expiresAt keeps the previous value.
                    if (exp != null) ExpiresAt = exp;
                }
                catch (HarborAgentException) { /* 这一轮失败就等下一轮 */ }
            }
        }
        catch (OperationCanceledException) { /* 正常结束 */ }
    }

    /// <summary>显式立即续期（把过期时间续到从今起 durationSec 秒后，并更新 ExpiresAt）。</summary>
    public async Task SetExpiryAsync(int durationSec, CancellationToken ct = default)
    {
        // Uses the argument, not _durationSec, so later keepalive rounds still renew with the
        // duration given at open.
        var e = await _client.ExecuteToolAsync(ContextId, "session_set-expiry",
            new { sessionId = SessionId, durationSec }, ct: ct);
        var exp = Str(e, "expiresAt");
        if (exp != null) ExpiresAt = exp;
    }

    /// <summary>在会话里执行 Python 代码。</summary>
    public Task<JsonElement> ExecAsync(string code, int timeoutSec = 30, CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_python_exec", new { contextId = ContextId, sessionId = SessionId, code, timeoutSec }, ct: ct);

    /// <summary>在会话里执行 SQL。</summary>
    public Task<JsonElement> QueryAsync(string sql, CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_pg_exec", new { contextId = ContextId, sessionId = SessionId, sql }, ct: ct);

    /// <summary>读取会话沙箱里的文件。</summary>
    public Task<JsonElement> ReadFileAsync(string path, CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_file_read", new { contextId = ContextId, sessionId = SessionId, path }, ct: ct);

    /// <summary>把 base64 内容写进会话沙箱文件（mode overwrite|append）。</summary>
    public Task<JsonElement> WriteFileAsync(string path, string contentBase64, string mode = "overwrite",
        CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_file_write", new { contextId = ContextId, sessionId = SessionId, path, contentBase64, mode }, ct: ct);

    /// <summary>立即关闭会话（幂等）。</summary>
    public async ValueTask DisposeAsync()
    {
        // Exchange returns the old value, so only the first call proceeds; repeat or concurrent
        // calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _cts.CancelAsync(); // 取消保活
        // Waiting here means no renewal is in flight when session_close is sent; the catch absorbs
        // the cancellation and any fault of the loop.
        try { await _keepalive; } catch { /* 已取消 */ }
        // Disposed only after the loop that used its token has finished.
        _cts.Dispose();
        try
        {
            // No cancellation token is passed, so the close is not cut short; any error is
            // ignored, so DisposeAsync does not throw for it.
            await _client.ExecuteToolAsync(ContextId, "session_close",
                new { sessionId = SessionId, reason = "scope-exit" });
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Null for a non-object element, a missing property, or a non-string value, including JSON
    /// null.
    /// </summary>
    private static string? Str(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Falls back to dflt for non-numbers and for numbers that don't fit an Int32, e.g. 12.5 or
    /// 3000000000.
    /// </summary>
    private static int Int(JsonElement e, string p, int dflt)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
            ? i
            : dflt;
}

/// <summary>自描述清单。</summary>
public sealed class Manifest
{
    public string Id { get; set; }
    /// <summary>注册显示名。</summary>
    public string DisplayName { get; set; } = "";
    public int Version { get; set; } = 1;
    public string Description { get; set; }
    public string DescriptionForLlm { get; set; }
    public List<string> Capabilities { get; set; } = new();
    public List<object> SupportedMimeTypes { get; set; } = new();
    public bool SupportsDryRun { get; set; }
    /// <summary>头像 URL。</summary>
    public string? AvatarUrl { get; set; }
    /// <summary>头像图片（MIME 类型 + base64 内容）。</summary>
    public AvatarImage? AvatarImage { get; set; }
    /// <summary>投递地址是否由 Agent 自行解析。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ResolvesOwnInstances { get; set; }
    /// <summary>是否接受参与方漫游"我参与的上下文"对话。</summary>
    public bool SupportsParticipantRoaming { get; set; }
    /// <summary>是否能审批预算。</summary>
    public bool CanApproveBudget { get; set; }
    /// <summary>是否能作为一个上下文的所有者。</summary>
    public bool CanBeContextOwner { get; set; }
    /// <summary>是否支持场景恢复。</summary>
    public bool SceneRestore { get; set; }
    /// <summary>是否支持存储。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SupportsStorage { get; set; }
    /// <summary>secret 模式。</summary>
    public string SecretMode { get; set; }
    /// <summary>是否默认允许主动讲话。</summary>
    public bool DefaultAllowUnsolicitedSpeak { get; set; }
    /// <summary>该 Agent 对外提供的 HTTP 服务；null = 无 HTTP 服务。</summary>
    public HttpServiceInfo? HttpService { get; set; }
    public string AuthMode { get; set; } = "open-all";
    public bool SingleParticipantPerContext { get; set; } = true;
    /// <summary>
    /// Defaults to the assembly's version as resolved once by SdkBuild.
    /// </summary>
    public string SdkVersion { get; set; } = SdkBuild.Version;
    public List<ProvidedTool> ProvidedTools { get; set; } = new();
    public List<ProvidedSkill> ProvidedSkills { get; set; } = new();
    /// <summary>设置页可见项目。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SettingEntry>? SettingsSchema { get; set; }
    /// <summary>声明 Agent 侧边栏。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SidePanel? SidePanel { get; set; }
    public bool IsMentionable { get; set; } = true;

    /// <summary>以图片字节原样设头像（image/* 编码）。</summary>
    public void SetAvatar(byte[] imageBytes, string mimeType)
    {
        // Replaces any previous AvatarImage; the MIME type is stored as given, and AvatarUrl is
        // left unchanged.
        AvatarImage = new AvatarImage { MimeType = mimeType, Base64 = Convert.ToBase64String(imageBytes) };
    }
}

public sealed class AvatarImage
{
    public string MimeType { get; set; } = "";
    public string Base64 { get; set; } = ""; // 图片内容的 base64
}

public sealed class ProvidedTool
{
    public string ToolName { get; set; } = "";
    /// <summary>
    /// Recallable defaults to true and Audience to both, so a tool added with only a name takes
    /// these values.
    /// </summary>
    public bool Recallable { get; set; } = true;
    public string Audience { get; set; } = "both"; // human|model|both
    public JsonElement? SchemaJson { get; set; }
    public string? DisplayName { get; set; }
    public string? DescriptionForLlm { get; set; }
    public string? DescriptionForFilter { get; set; }
    public List<string>? Tags { get; set; }
    public bool SupportsSecretMode { get; set; }
    public bool Caution { get; set; }
    public bool PythonCallable { get; set; }
    public ToolConfirm? Confirm { get; set; }
}

public sealed class ToolConfirm
{
    /// <summary>
    /// Defaults to true, so a ToolConfirm created without setting Required has it on.
    /// </summary>
    public bool Required { get; set; } = true;
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}

public sealed class ProvidedSkill
{
    public string SkillName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string Guidance { get; set; } = "";
    public string? DescriptionForFilter { get; set; }
    public List<string>? RelatedToolIds { get; set; }
    public List<string>? Tags { get; set; }
}

public sealed class HttpServiceInfo
{
    public int Port { get; set; }
}

public static class SdkBuild
{
    /// <summary>
    /// Resolved once, when SdkBuild is first initialized.
    /// </summary>
    public static string Version { get; } = Resolve();

    private static string Resolve()
    {
        var asm = typeof(SdkBuild).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Drops build metadata after '+': a value of the form version+metadata yields only the
            // version part, while a '+' at index 0 keeps the whole string.
            var plus = info.IndexOf('+');
            return plus > 0 ? info[..plus] : info;
        }
        // Without an informational version, uses the assembly version, or unknown if that is
        // missing.
        return asm.GetName().Version?.ToString() ?? "unknown";
    }
}

/// <summary>
/// 设置页可见项目。
/// </summary>
public sealed class SettingEntry
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>text|textarea|password|select|number|switch</summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// False is left out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Required { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Hint { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Default { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SettingConstraints? Constraints { get; set; }
}

/// <summary>
/// Every member is nullable and skipped when null, so only the constraints that are set appear in
/// the JSON.
/// </summary>
public sealed class SettingConstraints
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Multimodal { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SupportsEditing { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SecretAllowed { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Options { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Min { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Max { get; set; }
}
