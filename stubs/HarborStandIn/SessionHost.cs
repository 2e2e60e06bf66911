// Stand-in for Harbor's session keys and session instance: not Harbor itself. Python code runs in one
// python3 process per session key, which keeps its variables between calls; SQL for the `pg` component
// runs on SQLite (python3's sqlite3 module, one database file per key) in place of the session's
// PostgreSQL; files live in the stand-in's files folder.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Harbor.Agent.Sdk;
using static Harbor.StandIn.HarborStandIn;

namespace Harbor.StandIn;

/// <summary>Issues session keys and serves the session instance they open over HTTP on localhost.</summary>
public sealed class SessionHost : IDisposable
{
    private sealed record Issued(string Key, string Component, DateTimeOffset ExpiresAt);

    /// <summary>The python3 process running <see cref="PythonKernel"/> for one key, and the calls it ran.</summary>
    private sealed class Kernel
    {
        public readonly SemaphoreSlim Turn = new(1, 1);
        public Process? Process;
        public int ExecutionCount;
    }

    private readonly HttpListener _listener = new();
    private readonly string _filesDir;
    private readonly ConcurrentDictionary<(string Component, string ContextId, string SessionId), Issued> _byIdentity = new();
    private readonly ConcurrentDictionary<string, Issued> _live = new();
    private readonly ConcurrentDictionary<string, Kernel> _kernels = new();
    private readonly int _port;

    public SessionHost(string filesDir, int port)
    {
        _filesDir = filesDir;
        _port = port;
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The answer to a session-key verb, or null when <paramref name="verb"/> is not one.</summary>
    public object? Answer(string verb, JsonElement p)
    {
        switch (verb)
        {
            case FrameTypes.RequestSessionKey:
                var identity = (Str(p, "component"), Str(p, "contextId"), Str(p, "sessionId"));
                var ttl = Int(p, "ttlSec") ?? 1800;
                var key = _byIdentity.TryGetValue(identity, out var old) && IsLive(old.Key) ? old.Key : Guid.NewGuid().ToString("n");
                var issued = new Issued(key, identity.Item1, DateTimeOffset.UtcNow.AddSeconds(ttl));
                _byIdentity[identity] = _live[key] = issued;
                return new { ok = true, key, instanceAddr = Addr(issued), expiresAt = issued.ExpiresAt.ToString("O") };
            case FrameTypes.ResolveSessionInstance:
                return IsLive(Str(p, "key"))
                    ? new { ok = true, key = Str(p, "key"), instanceAddr = Addr(_live[Str(p, "key")]) }
                    : new { error = "not_found" };
            case FrameTypes.RevokeSessionKey:
                _live.TryRemove(Str(p, "key"), out _);
                if (_kernels.TryRemove(Str(p, "key"), out var kernel)) Stop(kernel);
                return new { ok = true };
            default:
                return null;
        }
    }

    private string Addr(Issued issued) => $"http://localhost:{_port}/{issued.Component}";

    private bool IsLive(string key) => _live.TryGetValue(key, out var i) && i.ExpiresAt > DateTimeOffset.UtcNow;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var (req, resp) = (ctx.Request, ctx.Response);
        var parts = req.Url!.AbsolutePath.TrimStart('/').Split('/', 2);
        var key = req.Headers["Authorization"] ?? "";
        try
        {
            if (parts.Length < 2 || !IsLive(key) || _live[key].Component != parts[0])
                await ReplyAsync(resp, 401, new { error = "unauthorized" });
            else if (req.HttpMethod == "POST" && parts[1] == "exec")
            {
                var body = await JsonDocument.ParseAsync(req.InputStream);
                var (status, result) = parts[0] == SessionComponent.Pg
                    ? await RunSqlAsync(key, body.RootElement)
                    : await RunPythonAsync(key, body.RootElement);
                await ReplyAsync(resp, status, result);
            }
            else
                await FileAsync(req, resp, Path.Combine(_filesDir, parts[1]));
        }
        catch (Exception e)
        {
            await ReplyAsync(resp, 500, new { error = e.Message });
        }
    }

    private static async Task FileAsync(HttpListenerRequest req, HttpListenerResponse resp, string path)
    {
        if (req.HttpMethod == "PUT")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(path)) await req.InputStream.CopyToAsync(file);
            resp.StatusCode = 200;
        }
        else if (req.HttpMethod == "GET" && File.Exists(path))
        {
            await using (var file = File.OpenRead(path)) await file.CopyToAsync(resp.OutputStream);
        }
        else resp.StatusCode = 404;
        resp.Close();
    }

    private static async Task ReplyAsync(HttpListenerResponse resp, int status, object body)
    {
        resp.StatusCode = status;
        resp.ContentType = "application/json";
        await resp.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body, Wire.Json));
        resp.Close();
    }

    private async Task<(int, object)> RunPythonAsync(string key, JsonElement body)
    {
        var timeout = Int(body, "timeoutSec") ?? 30;
        var kernel = _kernels.GetOrAdd(key, _ => new Kernel());
        await kernel.Turn.WaitAsync();
        try
        {
            var clock = Stopwatch.StartNew();
            // A kernel stopped after it ran calls starts again with its variables wiped.
            var restarted = kernel.Process is null && kernel.ExecutionCount > 0;
            if (kernel.Process is null) (kernel.Process, kernel.ExecutionCount) = (Process.Start(Python(PythonKernel))!, 0);
            var process = kernel.Process;
            var count = ++kernel.ExecutionCount;
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(Str(body, "code")));
            await process.StandardInput.FlushAsync();
            string? answer = null;
            try { answer = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(timeout)); }
            catch (TimeoutException) { }
            if (answer is null)
            {
                var error = process.HasExited ? "KernelDied: python3 exited" : $"TimeoutError: killed after {timeout}s";
                Stop(kernel);
                return (200, new PyResult("", error, "", count, restarted, clock.ElapsedMilliseconds, error));
            }
            var a = JsonDocument.Parse(answer).RootElement;
            return (200, new PyResult(Str(a, "stdout"), Str(a, "stderr"), Str(a, "result"), count, restarted,
                clock.ElapsedMilliseconds, Str(a, "error")));
        }
        finally { kernel.Turn.Release(); }
    }

    private static void Stop(Kernel kernel)
    {
        kernel.Process?.Kill(entireProcessTree: true);
        kernel.Process?.Dispose();
        kernel.Process = null;
    }

    private async Task<(int, object)> RunSqlAsync(string key, JsonElement body)
    {
        if (body.TryGetProperty("params", out var ps) && ps.ValueKind != JsonValueKind.Null)
            return (400, new { error = "params are not supported by the stand-in" });
        var (code, stdout, stderr) = await RunAsync(SqlOnSqlite, [Path.Combine(_filesDir, $"pg-{key}.sqlite3")],
            Str(body, "sql"), 30);
        return code == 0
            ? (200, JsonSerializer.Deserialize<PgResult>(stdout, Wire.Json)!)
            : (400, new { error = stderr.TrimEnd().Split('\n')[^1] });
    }

    /// <summary>Runs <paramref name="script"/> with python3 in the files folder, <paramref name="input"/> on stdin.</summary>
    private async Task<(int Code, string Stdout, string Stderr)> RunAsync(string script, string[] args, string input, int timeoutSec)
    {
        var psi = Python(script, args);
        psi.RedirectStandardError = true;
        using var process = Process.Start(psi)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();
        using var timer = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        try { await process.WaitForExitAsync(timer.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            return (-1, await stdout, await stderr + $"\nTimeoutError: killed after {timeoutSec}s");
        }
        return (process.ExitCode, await stdout, await stderr);
    }

    /// <summary>python3 running <paramref name="script"/> in the files folder, stdin and stdout redirected.</summary>
    private ProcessStartInfo Python(string script, params string[] args)
    {
        var psi = new ProcessStartInfo("python3")
            { WorkingDirectory = _filesDir, RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(script);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.GetInt32() > 0 ? v.GetInt32() : null;

    public void Dispose()
    {
        foreach (var kernel in _kernels.Values) Stop(kernel);
        _listener.Close();
    }

    /// <summary>A kernel: runs each JSON-encoded code line from stdin as a notebook cell in one module scope,
    /// answering one JSON line per call on the original stdout (the cell's own output is captured).</summary>
    private const string PythonKernel = """
        import ast, contextlib, io, json, os, sys, traceback
        answers = os.fdopen(os.dup(1), "w")
        os.dup2(2, 1)
        scope = {"__name__": "__main__"}
        for line in sys.stdin:
            out, err, result, error = io.StringIO(), io.StringIO(), "", ""
            with contextlib.redirect_stdout(out), contextlib.redirect_stderr(err):
                try:
                    tree = ast.parse(json.loads(line), "<cell>")
                    last = tree.body.pop() if tree.body and isinstance(tree.body[-1], ast.Expr) else None
                    exec(compile(tree, "<cell>", "exec"), scope)
                    if last is not None:
                        value = eval(compile(ast.Expression(last.value), "<cell>", "eval"), scope)
                        result = "" if value is None else repr(value)
                except BaseException as e:
                    traceback.print_exc()
                    error = traceback.format_exception_only(e)[-1].strip()
            answers.write(json.dumps({"stdout": out.getvalue(), "stderr": err.getvalue(), "result": result, "error": error}) + "\n")
            answers.flush()
        """;

    /// <summary>Runs one SQL statement from stdin on the SQLite file argv[1]; prints a PgResult as psql renders it.</summary>
    private const string SqlOnSqlite = """
        import json, sqlite3, sys
        con = sqlite3.connect(sys.argv[1])
        sql = sys.stdin.read()
        try:
            cur = con.execute(sql)
            raw = cur.fetchall() if cur.description else []
            con.commit()
        except sqlite3.Error as e:
            sys.exit(f"ERROR: {e}")
        cell = lambda v: "" if v is None else str(v)
        if cur.description:
            cols = [d[0] for d in cur.description]
            rows = [[cell(v) for v in r] for r in raw]
            widths = [max([len(c)] + [len(r[i]) for r in rows]) for i, c in enumerate(cols)]
            num = [bool(raw) and all(isinstance(r[i], (int, float)) for r in raw if r[i] is not None) for i in range(len(cols))]
            psql_center = lambda c, w: (" " * ((w - len(c)) // 2) + c).ljust(w)
            line = lambda cells: (" " + " | ".join(cells)).rstrip()
            lines = [line(psql_center(c, w) for c, w in zip(cols, widths)), "+".join("-" * (w + 2) for w in widths)]
            lines += [line(v.rjust(w) if n else v.ljust(w) for v, w, n in zip(r, widths, num)) for r in rows]
            lines.append("(1 row)" if len(rows) == 1 else f"({len(rows)} rows)")
            affected, text = len(rows), "\n".join(lines)
        else:
            cols, rows, affected = [], [], max(cur.rowcount, 0)
            words = sql.split()
            verb = words[0].upper() if words else ""
            text = {"INSERT": f"INSERT 0 {affected}", "UPDATE": f"UPDATE {affected}", "DELETE": f"DELETE {affected}"}.get(
                verb, " ".join(w.upper() for w in words[:2]))
        print(json.dumps({"columns": cols, "rows": rows, "rowsAffected": affected, "truncated": False,
                          "originalRowCount": len(rows), "renderedText": text}))
        """;
}
