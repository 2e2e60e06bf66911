/*
 * Hosts an agent endpoint over HttpListener. RunAsync accepts HTTP requests in a loop and hands
 * each one to HandleAsync on its own task. HandleAsync filters by path, bearer token and WebSocket
 * upgrade, then wraps the socket in an AgentConnection. Each connection first sends the hello with
 * the manifest, then serves frames until it ends. The same handler and manifest are shared by
 * every connection.
 */
using System.Net;
using System.Net.WebSockets;

namespace Harbor.Agent.Sdk;

public sealed class HarborAgentOptions
{
    public required Manifest Manifest { get; init; }
    public required IAgentHandler Handler { get; init; }
    /// <summary>HttpListener prefix; when null one is built from Host and Port.</summary>
    public string? Prefix { get; init; }
    public int Port { get; init; } = 7501;
    /// <summary>Listen host; "+" = any. Used when Prefix is null.</summary>
    public string Host { get; init; } = "+";
    /// <summary>Fixed URI path for the WebSocket upgrade. Null/empty = any path.</summary>
    public string Path { get; init; } = "/agent";
    /// <summary>Bearer secret Harbor sends; empty = don't check.</summary>
    public string Token { get; init; } = "";
    /// <summary>Diagnostics sink.</summary>
    public Action<string>? Logf { get; init; }
}

/// <summary>Hosts one agent: accepts Harbor's WebSocket connections and serves them with one manifest.</summary>
public sealed class HarborAgent
{
    private readonly HarborAgentOptions _o;
    private readonly Action<string> _log;
    private readonly HttpListener _listener = new();

    public HarborAgent(HarborAgentOptions options)
    {
        _o = options;
        _log = options.Logf ?? (_ => { });
        _listener.Prefixes.Add(options.Prefix ?? $"http://{options.Host}:{options.Port}/");
    }

    public int Port => _o.Port;

    /// <summary>Serve until <paramref name="ct"/> is cancelled; each accepted client runs until it drops.</summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        _listener.Start();
        _log($"listening on {string.Join(",", _listener.Prefixes)} (path {_o.Path})");
        // Stopping the listener on cancellation makes the pending GetContextAsync throw, and the
        // catches below turn that into a loop exit.
        using var stop = ct.Register(() => _listener.Stop());
        try
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                // Connections are served concurrently and are not awaited; each gets the run
                // token, so cancellation also reaches open connections.
                _ = Task.Run(() => HandleAsync(ctx, ct), CancellationToken.None);
            }
        }
        finally { if (_listener.IsListening) _listener.Stop(); }
    }

    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // Checks run in order: a wrong path gives 404, then a missing or wrong bearer token gives
        // 401, then a non-upgrade request gives 426 Upgrade Required.
        if (!string.IsNullOrEmpty(_o.Path) && ctx.Request.Url?.AbsolutePath != _o.Path)
        {
            ctx.Response.StatusCode = 404; ctx.Response.Close(); return;
        }
        if (_o.Token.Length > 0 &&
            ctx.Request.Headers["Authorization"] != "Bearer " + _o.Token)
        {
            ctx.Response.StatusCode = 401; ctx.Response.Close(); return;
        }
        if (!ctx.Request.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 426; ctx.Response.Close(); return;
        }
        HttpListenerWebSocketContext wsCtx;
        try { wsCtx = await ctx.AcceptWebSocketAsync(subProtocol: null); }
        catch (Exception e) { _log($"ws accept failed: {e.Message}"); ctx.Response.Abort(); return; }

        // A missing instance header becomes an empty string, which only changes the log line.
        var harborInstanceId = ctx.Request.Headers[HarborProtocol.HarborInstanceHeader] ?? "";
        var conn = new AgentConnection(wsCtx.WebSocket, _o.Handler, _log, harborInstanceId);
        try
        {
            await conn.SendHelloAsync(_o.Manifest, ct);
            _log(harborInstanceId.Length > 0
                ? $"harbor connected (instance {harborInstanceId}); hello+manifest sent"
                : "harbor connected; hello+manifest sent");
            await conn.ServeAsync(ct);
        }
        catch (Exception e) { _log($"connection ended: {e.Message}"); }
        finally
        {
            // Dispose errors are ignored so that the disconnect is still logged.
            try { wsCtx.WebSocket.Dispose(); } catch { }
            _log("harbor disconnected");
        }
    }
}
