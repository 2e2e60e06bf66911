using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

public static class AgentClientSessionExtensions
{
    /// <summary>
    /// Used whenever the caller passes no HttpClient, so all such sessions reuse one client instead
    /// of each creating its own.
    /// </summary>
    private static readonly HttpClient SharedHttp = new();

    /// <summary>
    /// Issue a Python session key for this context and wrap it in a thin
    /// Session adapter. An empty session id gets a fresh one; the key is
    /// requested with N=0 and the optional preset.
    /// </summary>
    public static Task<Session> OpenPythonSessionAsync(
        this AgentClient c,
        string contextId,
        string sessionId = "",
        string? preset = null,
        HttpClient? http = null,
        CancellationToken ct = default) =>
        OpenAsync(c, "python", contextId, sessionId, preset, http, ct);

    /// <summary>
    /// Issue a Postgres session key for this context and wrap it in a thin
    /// Session adapter over the advertised instance address.
    /// </summary>
    public static Task<Session> OpenPgSessionAsync(
        this AgentClient c,
        string contextId,
        string sessionId = "",
        HttpClient? http = null,
        CancellationToken ct = default) =>
        OpenAsync(c, "pg", contextId, sessionId, null, http, ct);

    /// <summary>
    /// Issue a JuiceFS-backed file-storage session key for this context
    /// and wrap it in a thin Session adapter.
    /// </summary>
    public static Task<Session> OpenFileSessionAsync(
        this AgentClient c,
        string contextId,
        string sessionId = "",
        HttpClient? http = null,
        CancellationToken ct = default) =>
        OpenAsync(c, "juicefs-bytes", contextId, sessionId, null, http, ct);

    private static async Task<Session> OpenAsync(
        AgentClient c,
        string component,
        string contextId,
        string sessionId,
        string? preset,
        HttpClient? http,
        CancellationToken ct)
    {
        // A null or empty id gets a new hyphenated GUID; any other id passes through unchanged, so
        // repeating an id reopens that same session.
        var sid = string.IsNullOrEmpty(sessionId) ? Guid.NewGuid().ToString("d") : sessionId;
        // The fourth argument is always 0 here; only the Python path sends a non-null preset.
        var issued = await c.RequestSessionKeyAsync(component, contextId, sid, 0, preset, ct);
        // A null key or address becomes an empty string, so Session never receives null for
        // either.
        return new Session(c, http ?? SharedHttp, component, contextId, sid,
            issued.Key ?? "", issued.InstanceAddr ?? "", issued.ExpiresAt);
    }
}
