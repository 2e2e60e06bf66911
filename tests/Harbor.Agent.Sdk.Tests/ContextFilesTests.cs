using System.Collections;
using System.Reflection;
using System.Text.Json;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>Job 24: context files through <c>client.Files(ctx)</c> against the stand-in.</summary>
public class ContextFilesTests
{
    [Fact]
    public async Task WriteThenReadBack_WholeAndStreamed_MissingFileEndsStreamWithError()
    {
        await using var h = await AgentHarness.StartAsync();
        // The size is three full binary chunks plus a 123-byte tail, so the test covers both the
        // multi-chunk path and a short last chunk; seed 7 gives the same bytes on every run.
        var data = new byte[3 * BinaryFrame.MaxChunk + 123];
        new Random(7).NextBytes(data);

        var (whole, streamed) = await h.InAgent(async c =>
        {
            var files = c.Files("ctx-1");
            await files.WriteAsync("big.bin", data, "application/octet-stream");
            var whole = await files.ReadAsync("big.bin");
            await using var s = await files.OpenReadStreamAsync("big.bin");
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            return (whole, ms.ToArray());
        });
        Assert.Equal(data, whole);
        Assert.Equal(data, streamed);
        Assert.Equal(data, await File.ReadAllBytesAsync(Path.Combine(h.Harbor.FilesDir, "big.bin")));
        var write = await h.Harbor.NextCallAsync(FrameTypes.ContextFileWrite);
        Assert.Equal("application/octet-stream", write.Payload!.Value.GetProperty("mimeType").GetString());

        var e = await Assert.ThrowsAsync<HarborAgentException>(() => h.InAgent(async c =>
        {
            await using var s = await c.Files("ctx-1").OpenReadStreamAsync("missing.txt");
            // The lambda wraps both the open and the first read, so the not_found error reaches
            // ThrowsAsync through InAgent's task whichever of the two raises it.
            return await s.ReadAsync(new byte[16]);
        }));
        Assert.Equal("not_found", e.Code);

        // A call whose send is cancelled leaves no slot waiting for a reply.
        var pending = await h.InAgent(async c =>
        {
            var cancelled = new CancellationToken(true);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => c.Files("ctx-1").ListAsync(ct: cancelled));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => c.Files("ctx-1").OpenWriteStreamAsync("a.txt", ct: cancelled));
            // Reflection reads a private field by name, so renaming or retyping _pending breaks
            // this test; the object returned is the field's own collection, and Assert.Empty below
            // sees its state after both cancelled calls.
            return (ICollection)typeof(AgentConnection).GetField("_pending", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(c.Connection)!;
        });
        Assert.Empty(pending);
    }

    [Fact]
    public async Task FileTools_NamedToolsResolveOnce_UnknownIsNotFound_UserViews()
    {
        await using var h = await AgentHarness.StartAsync();
        // The ListTools reply is the same for every query: fetch resolves to the file.fetch entry
        // out of the two, while git clone finds no match and fails at the end of the test.
        h.Reply(FrameTypes.ListTools, """{"tools":[{"toolId":"files/file.mkdir"},{"toolId":"files/file.fetch"}]}""");
        h.Reply(FrameTypes.ExecuteTool, """{"result":{"ok":true}}""");
        // A reply keyed by verb and tool id overrides the generic ExecuteTool reply for
        // ui_url_link only, which gives UserViewLinkAsync a url to return.
        h.Reply("ExecuteTool:ui_url_link", """{"result":{"url":"https://h/v/1"}}""");
        var link = await h.InAgent(async c =>
        {
            var files = c.Files("ctx-1");
            await files.ListAsync("*.txt");
            await files.StatAsync("a.txt");
            await files.MoveAsync("a.txt", "b.txt");
            await files.DeleteAsync("b.txt");
            await files.FetchAsync(new { url = "https://x" });
            await files.FetchAsync(new { url = "https://y" });
            await c.OpenUserViewAsync("ctx-1", "Report", "https://r");
            return await c.UserViewLinkAsync("ctx-1", "https://r");
        });
        Assert.Equal("https://h/v/1", link);
        var calls = h.Harbor.Calls.Where(f => f.Type == FrameTypes.ExecuteTool)
            .Select(f => (f.Payload!.Value.GetProperty("toolId").GetString()!, f.Payload!.Value.GetProperty("args").GetRawText())).ToList();
        Assert.Equal(new[]
        {
            ("context_file_list", """{"pattern":"*.txt"}"""), ("context_file_stat", """{"name":"a.txt"}"""),
            ("context_file_move", """{"from":"a.txt","to":"b.txt"}"""), ("context_file_delete", """{"name":"b.txt"}"""),
            ("files/file.fetch", """{"url":"https://x"}"""), ("files/file.fetch", """{"url":"https://y"}"""),
            ("ui_url_open", """{"title":"Report","url":"https://r","proxyAgentId":null,"style":null,"durationSec":null}"""),
            ("ui_url_link", """{"url":"https://r","proxyAgentId":"self"}"""),
        }, calls);
        Assert.Equal("""{"contextId":"ctx-1","query":"file.fetch","limit":null,"actAs":"self"}""", await h.SentAsync(FrameTypes.ListTools));
        // The two fetches send a single ListTools between them, so the resolved tool id is reused
        // for the second fetch.
        Assert.Single(h.Harbor.Calls, f => f.Type == FrameTypes.ListTools);
        var e = await Assert.ThrowsAsync<HarborAgentException>(() => h.InAgent(c => c.Files("ctx-1").GitCloneAsync(new { repo = "r" })));
        Assert.Equal("file_tool_not_found", e.Code);
    }
}
