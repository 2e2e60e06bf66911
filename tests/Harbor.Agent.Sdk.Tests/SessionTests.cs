using System.Text.Json;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>Jobs 22 and 23: sandbox sessions over the stand-in's session instance, and managed sessions.</summary>
public class SessionTests
{
    [Fact]
    public async Task PythonSession_PrintsAndReturnsLastExpression_ThenRenewsAndIsRevoked()
    {
        await using var h = await AgentHarness.StartAsync();
        // Passing Task.FromResult as the callback hands back, unchanged, the client that InAgent
        // supplies.
        var c = await h.InAgent(Task.FromResult);
        var py = await c.OpenPythonSessionAsync("ctx-1");

        // Three statements run in one cell: stdout captures "hi\n", Result is the value of the
        // last expression (6 * 7 = 42), and ExecutionCount is 1.
        var r = await py.ExecAsync("print('hi')\nx = 6\nx * 7");
        Assert.Equal(("hi\n", "42", 1, ""), (r!.Stdout, r.Result, r.ExecutionCount, r.Error));
        // The execution count still advances to 2 on a failing cell, and Error holds the exception
        // type and message.
        var failed = await py.ExecAsync("1/0");
        Assert.Equal((2, "ZeroDivisionError: division by zero"), (failed!.ExecutionCount, failed.Error));

        var expires = py.ExpiresAt;
        // The short delay makes sure the renewed expiry differs from the old one.
        await Task.Delay(20);
        await py.RenewAsync(60);
        Assert.NotEqual(expires, py.ExpiresAt);
        Assert.Equal("1", (await py.ExecAsync("1"))!.Result);

        var key = (await h.Harbor.NextCallAsync(FrameTypes.RequestSessionKey)).Payload!.Value;
        Assert.Equal(("python", "ctx-1"), (key.GetProperty("component").GetString(), key.GetProperty("contextId").GetString()));
        await py.RevokeAsync();
        // Once the key is revoked, the session instance answers HTTP 401, which surfaces as code
        // session_http_401.
        Assert.Equal("session_http_401", (await Assert.ThrowsAsync<HarborAgentException>(() => py.ExecAsync("1"))).Code);
    }

    [Fact]
    public async Task SessionKey_IsStableAndResolvesUntilRevoked()
    {
        await using var h = await AgentHarness.StartAsync();
        var c = await h.InAgent(Task.FromResult);
        var issued = await c.RequestSessionKeyAsync("pg", "ctx-1", "s-1");
        // The same component, context and session id yield the same key, even when a ttlSec is
        // passed; changing only the session id to s-2 yields a different key.
        Assert.Equal(issued.Key, (await c.RequestSessionKeyAsync("pg", "ctx-1", "s-1", ttlSec: 60)).Key);
        Assert.NotEqual(issued.Key, (await c.RequestSessionKeyAsync("pg", "ctx-1", "s-2")).Key);
        Assert.Equal(issued.InstanceAddr, await c.ResolveSessionInstanceAsync(issued.Key!));
        // The instance address ends with the component name.
        Assert.EndsWith("/pg", issued.InstanceAddr);
        await c.RevokeSessionKeyAsync(issued.Key!);
        // A revoked key no longer resolves and reports not_found.
        Assert.Equal("not_found",
            (await Assert.ThrowsAsync<HarborAgentException>(() => c.ResolveSessionInstanceAsync(issued.Key!))).Code);
    }

    [Fact]
    public async Task PgSession_CreatesInsertsAndSelects()
    {
        await using var h = await AgentHarness.StartAsync();
        var c = await h.InAgent(Task.FromResult);
        var pg = await c.OpenPgSessionAsync("ctx-1");

        Assert.Equal("CREATE TABLE", (await pg.QueryAsync("create table t (id integer, name text)"))!.RenderedText);
        var insert = await pg.QueryAsync("insert into t values (1, 'ann'), (22, 'bob')");
        // Inserting two rows renders as "INSERT 0 2" and sets RowsAffected to 2.
        Assert.Equal(("INSERT 0 2", 2L), (insert!.RenderedText, insert.RowsAffected));
        var select = await pg.QueryAsync("select id, name from t order by id");
        Assert.Equal(new[] { "id", "name" }, select!.Columns);
        Assert.Equal(new[] { "22", "bob" }, select.Rows[1]);
        // RenderedText is a text table: the header is followed by a dash separator, numbers are
        // right-aligned to the column width, and a "(2 rows)" footer closes it.
        Assert.Equal(" id | name\n----+------\n  1 | ann\n 22 | bob\n(2 rows)", select.RenderedText);
        // An SQL error from the instance comes back as HTTP 400, which maps to session_http_400.
        Assert.Equal("session_http_400", (await Assert.ThrowsAsync<HarborAgentException>(() => pg.QueryAsync("select nope"))).Code);
    }

    [Fact]
    public async Task FileSession_UploadsAndDownloads_WithTheInMemoryCap()
    {
        await using var h = await AgentHarness.StartAsync();
        var c = await h.InAgent(Task.FromResult);
        var files = await c.OpenFileSessionAsync("ctx-1");
        // 200,000 bytes of random data from a fixed seed of 3, so every run uploads the same
        // content.
        var data = new byte[200_000];
        new Random(3).NextBytes(data);

        await files.UploadAsync("dir/data.bin", data);
        Assert.Equal(data, await files.DownloadAsync("dir/data.bin"));
        await using (var s = await files.OpenReadStreamAsync("dir/data.bin"))
        {
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            Assert.Equal(data, ms.ToArray());
        }
        // Lowering the cap to 1000 bytes makes the 200,000-byte file too big for DownloadAsync,
        // which refuses with file_too_large_use_stream; the stream read above carries no such cap.
        files.MaxInMemoryBytes = 1000;
        Assert.Equal("file_too_large_use_stream",
            (await Assert.ThrowsAsync<HarborAgentException>(() => files.DownloadAsync("dir/data.bin"))).Code);
        // For a missing file, the HTTP status is folded into the error code as
        // download_failed:404.
        Assert.Equal("download_failed:404",
            (await Assert.ThrowsAsync<HarborAgentException>(() => files.DownloadAsync("missing"))).Code);
    }

    [Fact]
    public async Task PyenvCallsGoOutAsTools()
    {
        await using var h = await AgentHarness.StartAsync();
        // The pyenv call is answered by the scripted reply for the session_python_pyenv_show tool,
        // showing that it travels as an ExecuteTool frame.
        h.Harbor.SetReply("ExecuteTool:session_python_pyenv_show", new { result = new { name = "ml" } });
        var c = await h.InAgent(Task.FromResult);
        var py = await c.OpenPythonSessionAsync("ctx-1", "s-1");

        Assert.Equal("ml", (await py.PyenvShowAsync("ml")).GetProperty("name").GetString());
        var call = (await h.Harbor.NextCallAsync(FrameTypes.ExecuteTool)).Payload!.Value;
        // The tool args carry the session's contextId and sessionId, followed by the call's own
        // name argument, in exactly that serialized order.
        Assert.Equal("""{"contextId":"ctx-1","sessionId":"s-1","name":"ml"}""", call.GetProperty("args").GetRawText());
    }

    [Fact]
    public async Task ManagedSession_KeepsAlive_SetsExpiry_AndClosesOnce()
    {
        await using var h = await AgentHarness.StartAsync();
        // Scripted answers for each tool the managed session uses; session_create supplies the
        // session id s-1 and the first expiry E1.
        h.Harbor.SetReply("ExecuteTool:session_create", new { result = new { sessionId = "s-1", expiresAt = "E1", remainingSec = 60 } });
        h.Harbor.SetReply("ExecuteTool:session_set-expiry", new { result = new { expiresAt = "E2" } });
        h.Harbor.SetReply("ExecuteTool:session_python_exec", new { result = new { stdout = "3\n" } });
        h.Harbor.SetReply("ExecuteTool:session_close", new { result = new { ok = true } });
        var c = await h.InAgent(Task.FromResult);

        // A one-second keepalive interval makes the first set-expiry call arrive within the test's
        // wait.
        var session = await c.OpenSessionAsync("ctx-1", new[] { "python" }, keepaliveIntervalSec: 1);
        Assert.Equal(("s-1", "E1"), (session.SessionId, session.ExpiresAt));
        async Task<string?> NextTool() =>
            (await h.Harbor.NextCallAsync(FrameTypes.ExecuteTool)).Payload!.Value.GetProperty("toolId").GetString();
        // Creation comes first, then the keepalive's set-expiry.
        Assert.Equal("session_create", await NextTool());
        Assert.Equal("session_set-expiry", await NextTool());
        // Polls for up to 100 × 20 ms, or about two seconds, until the keepalive applies the E2
        // expiry to the session.
        for (var i = 0; i < 100 && session.ExpiresAt != "E2"; i++) await Task.Delay(20);
        Assert.Equal("E2", session.ExpiresAt);
        await session.DisposeAsync();

        // The second session is opened without a keepalive interval.
        var again = await c.OpenSessionAsync("ctx-1", new[] { "python" });
        Assert.Equal("3\n", (await again.ExecAsync("print(3)")).GetProperty("stdout").GetString());
        // The reply is replaced before SetExpiryAsync, so the explicit call must report E3.
        h.Harbor.SetReply("ExecuteTool:session_set-expiry", new { result = new { expiresAt = "E3" } });
        await again.SetExpiryAsync(600);
        Assert.Equal("E3", again.ExpiresAt);
        await again.DisposeAsync();
        // Disposing a second time must not send another close; the count below checks this.
        await again.DisposeAsync();

        var closes = h.Harbor.Calls.Where(f => f.Type == FrameTypes.ExecuteTool)
            .Select(f => f.Payload!.Value).Where(p => p.GetProperty("toolId").GetString() == "session_close").ToList();
        // Exactly one close is sent per session, and the second one, from the explicitly disposed
        // session, carries the reason "scope-exit".
        Assert.Equal(2, closes.Count);
        Assert.Equal("scope-exit", closes[1].GetProperty("args").GetProperty("reason").GetString());
    }
}
