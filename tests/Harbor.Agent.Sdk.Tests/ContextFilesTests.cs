using System.Text.Json;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>Job 24: context files through <c>client.Files(ctx)</c> against the stand-in.</summary>
public class ContextFilesTests
{
    [Fact]
    public async Task WriteThenReadBack_WholeAndStreamed_MissingFileEndsStreamWithError()
    {
        await using var h = await AgentHarness.StartAsync();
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
            return await s.ReadAsync(new byte[16]);
        }));
        Assert.Equal("not_found", e.Code);
    }
}
