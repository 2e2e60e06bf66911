/*
 * Calls a session instance directly, sending a key as the raw Authorization header. Python and SQL
 * both post JSON to the instance's /exec through PostJsonAsync. Files are read by GET and written
 * by PUT streams under the instance address, and DownloadAsync and UploadAsync buffer whole byte
 * arrays on top of those streams. RenewAsync swaps the key and address in place, so each later
 * request uses the new values. The pyenv methods go through AgentClient tools instead, with
 * PyenvArgs adding the context and session ids.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>执行会话：Python 与 Postgres 合一的隔离执行环境，凭会话原语 key 直接访问实例地址。</summary>
public sealed class Session
{
    private readonly AgentClient _client;
    private readonly HttpClient _http;
    /// <summary>
    /// Both are replaced by RenewAsync and read on every request.
    /// </summary>
    private string _key;
    private string _addr;

    public Session(AgentClient client, HttpClient http, string component, string contextId, string sessionId,
        string key, string instanceAddr, string expiresAt)
    {
        _client = client;
        _http = http;
        Component = component;
        ContextId = contextId;
        SessionId = sessionId;
        _key = key;
        // Trailing slashes are trimmed so paths such as /exec join with a single slash.
        _addr = instanceAddr.TrimEnd('/');
        ExpiresAt = expiresAt;
    }

    /// <summary>两工具中的哪一个。</summary>
    public string Component { get; }
    public string ContextId { get; }
    public string SessionId { get; }
    public string? ExpiresAt { get; private set; }

    /// <summary>续期并相应更新原语 key 与实例地址；ttlSec ≤ 0 = 服务端默认 TTL。</summary>
    public async Task RenewAsync(int ttlSec = 0, CancellationToken ct = default)
    {
        var info = await _client.RequestSessionKeyAsync(Component, ContextId, SessionId, ttlSec, ct: ct);
        // A null key or address keeps the old one, while ExpiresAt is assigned whatever came back.
        if (info.Key is { } k) _key = k;
        if (info.InstanceAddr is { } addr) _addr = addr.TrimEnd('/');
        ExpiresAt = info.ExpiresAt;
    }

    /// <summary>主动吊销原语鉴权 key。</summary>
    public Task RevokeAsync(CancellationToken ct = default)
        => _client.RevokeSessionKeyAsync(_key, ct);

    /// <summary>在会话里执行 Python。</summary>
    public Task<PyResult> ExecAsync(string code, int timeoutSec = 0, CancellationToken ct = default)
        => PostJsonAsync<PyResult>("/exec", new { code, timeoutSec = timeoutSec <= 0 ? (int?)null : timeoutSec }, ct);

    /// <summary>在解释器里装包（uv pip）。</summary>
    public Task<PyResult> InstallAsync(string[] packages, CancellationToken ct = default)
    {
        // Each package name is JSON-serialized into a quoted literal; for numpy and pandas the
        // code is subprocess.run(['uv','pip','install',"numpy","pandas"], check=True). With
        // check=True, a failed install raises in the interpreter.
        var code = "import subprocess; subprocess.run(['uv','pip','install'," +
                   string.Join(",", packages.Select(p => JsonSerializer.Serialize(p))) + "], check=True)";
        // No timeout is passed, so ExecAsync sends timeoutSec as null.
        return ExecAsync(code, ct: ct);
    }

    /// <summary>在解释器中执行脚本文件（读文件 + exec）。</summary>
    public Task<PyResult> RunFileAsync(string path, CancellationToken ct = default)
        => ExecAsync("exec(open(" + JsonSerializer.Serialize(path) + ").read())", ct: ct);

    /// <summary>列出会话的 pyenv。</summary>
    public Task<JsonElement> PyenvListAsync(CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_python_pyenv_list", PyenvArgs(null), ct: ct);

    /// <summary>按 name 查 pyenv。</summary>
    public Task<JsonElement> PyenvShowAsync(string @ref, CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_python_pyenv_show", PyenvArgs(new Dictionary<string, object?> { ["name"] = @ref }), ct: ct);

    /// <summary>创建 pyenv（参数透传给服务端）。</summary>
    public Task<JsonElement> PyenvCreateAsync(IDictionary<string, object?> args, CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_python_pyenv_create", PyenvArgs(args), ct: ct);

    /// <summary>更新 pyenv。</summary>
    public Task<JsonElement> PyenvUpdateAsync(IDictionary<string, object?> args, CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_python_pyenv_update", PyenvArgs(args), ct: ct);

    /// <summary>删除 pyenv（按 name）。</summary>
    public Task<JsonElement> PyenvDeleteAsync(string name, CancellationToken ct = default)
        => _client.ExecuteToolAsync(ContextId, "session_python_pyenv_delete", PyenvArgs(new Dictionary<string, object?> { ["name"] = name }), ct: ct);

    private Dictionary<string, object?> PyenvArgs(IDictionary<string, object?>? extra)
    {
        var a = new Dictionary<string, object?> { ["contextId"] = ContextId, ["sessionId"] = SessionId };
        // Extra entries are copied last, so a contextId or sessionId key in them replaces the
        // session's own.
        if (extra is not null) foreach (var kv in extra) a[kv.Key] = kv.Value;
        return a;
    }

    /// <summary>在会话里执行 SQL（可带参数与 mode）。</summary>
    public Task<PgResult> QueryAsync(string sql, object?[]? @params = null, string? mode = null, CancellationToken ct = default)
        => PostJsonAsync<PgResult>("/exec", new { sql, @params, mode }, ct);

    /// <summary>DownloadAsync 在内存中物化的最大字节数，超过则中止。</summary>
    public long MaxInMemoryBytes { get; set; } = 8 * 1024 * 1024;

    /// <summary>以流读取会话文件（调用方负责释放返回的流）。非 200 抛 HarborAgentException（code = download_failed:&lt;status&gt;）。</summary>
    public async Task<Stream> OpenReadStreamAsync(string relpath, CancellationToken ct = default)
    {
        // Leading slashes are trimmed: /data/a.csv and data/a.csv both become the address plus
        // /data/a.csv.
        var req = new HttpRequestMessage(HttpMethod.Get, _addr + "/" + relpath.TrimStart('/'));
        req.Headers.TryAddWithoutValidation("Authorization", _key);
        // ResponseHeadersRead returns once the headers arrive and leaves the body unread, so the
        // response has to live as long as the returned stream.
        var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            resp.Dispose();
            // For example, a 404 throws download_failed:404.
            throw new HarborAgentException("download_failed:" + (int)resp.StatusCode);
        }
        var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return new ResponseOwnedStream(resp, stream); // Dispose 级联 resp（释放连接回 pool）
    }

    /// <summary>打开写流（分块 PUT）。</summary>
    public Task<Stream> OpenWriteStreamAsync(string relpath, CancellationToken ct = default)
    {
        var content = new ChannelHttpContent();
        var req = new HttpRequestMessage(HttpMethod.Put, _addr + "/" + relpath.TrimStart('/')) { Content = content };
        req.Headers.TryAddWithoutValidation("Authorization", _key);
        // The PUT is started but not awaited; the content object and the pending response task
        // both go to HttpPutStream, which the caller writes to and disposes.
        var responseTask = _http.SendAsync(req, ct);
        return Task.FromResult<Stream>(new HttpPutStream(content, responseTask));
    }

    /// <summary>物化下载：累计超过 MaxInMemoryBytes 则中止，大文件请用 OpenReadStreamAsync。</summary>
    public async Task<byte[]> DownloadAsync(string relpath, CancellationToken ct = default)
    {
        using var stream = await OpenReadStreamAsync(relpath, ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        // Reads in chunks of 81920 bytes.
        var buffer = new byte[81920];
        long total = 0;
        int n;
        while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            total += n;
            // Checked before writing, so the copy never exceeds the limit: with the default 8 MiB,
            // a file one byte larger throws on the chunk that crosses it.
            if (total > MaxInMemoryBytes) throw new HarborAgentException("file_too_large_use_stream");
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>上传字节（经 <see cref="OpenWriteStreamAsync"/>）。</summary>
    public async Task UploadAsync(string relpath, byte[] data, CancellationToken ct = default)
    {
        // The stream is disposed at method end, after its single write.
        await using var s = await OpenWriteStreamAsync(relpath, ct).ConfigureAwait(false);
        await s.WriteAsync(data, ct).ConfigureAwait(false);
    }

    private async Task<T?> PostJsonAsync<T>(string path, object body, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(body, Wire.Json);
        using var req = new HttpRequestMessage(HttpMethod.Post, _addr + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("Authorization", _key);
        // A failure throws before the body is read, e.g. session_http_500 for a 500.
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new HarborAgentException("session_http_" + (int)resp.StatusCode);
        // Deserialized with the same Wire.Json options used for the request; a JSON null body
        // gives null.
        return await resp.Content.ReadFromJsonAsync<T>(Wire.Json, ct);
    }
}
