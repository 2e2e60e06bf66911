/*
 * Checks SDK rules that need no Harbor peer, calling the static members directly with JSON built
 * by J. The rules covered are: turning an error payload into HarborAgentException, folding
 * streamed model chunks into one result, counting mention offsets, classifying moderation codes,
 * and mapping storage-handler exceptions to reply payloads. It also checks that payload builders
 * leave out absent fields and that file references are found at several nesting depths. Several
 * cases pair a well-formed input with a malformed or empty one to pin down the fallback behaviour.
 */
using System.Text.Json;
using Harbor.Agent.Sdk;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>The SDK's own rules that need no Harbor peer: error mapping, payload builders, parsers.</summary>
public class WireRulesTests
{
    /// <summary>
    /// Clone returns an element that no longer depends on the parsed document.
    /// </summary>
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void ThrowIfError_CarriesRecoveryFields_MalformedReadNull_AndPassesSuccess()
    {
        // A payload carrying every recovery field, so each one can be checked on the exception.
        var e = Assert.Throws<HarborAgentException>(() => AgentClient.ThrowIfError(J("""
            {"error":"model_unavailable","retryable":true,"taskTimeoutSec":12.5,"requestId":"r1",
             "availableModels":["a",3,"b"],"errorMessage":"try b","upstreamStatus":503,
             "upstreamError":{"x":1},"moderationDetails":{"y":2},"modelRef":"m","servedModelRef":"s",
             "refusedBy":"provider","upstreamCode":"u"}
            """)));
        // The exception's Message is the bare error code.
        Assert.Equal(("model_unavailable", true, 12.5, "r1"), (e.Code, e.Retryable, e.TaskTimeoutSec, e.RequestId));
        // The non-string entry 3 is dropped from AvailableModels, leaving "a" and "b".
        Assert.Equal(new[] { "a", "b" }, e.AvailableModels);
        Assert.Equal(("try b", 503, "m", "s", "provider", "u"),
            (e.ErrorMessage, e.UpstreamStatus, e.ModelRef, e.ServedModelRef, e.RefusedBy, e.UpstreamCode));
        Assert.Equal(1, e.UpstreamError!.Value.GetProperty("x").GetInt32());
        Assert.Equal(2, e.ModerationDetails!.Value.GetProperty("y").GetInt32());
        Assert.Equal("model_unavailable", e.Message);

        // Fields with the wrong JSON type read as null instead of throwing, and an empty
        // errorMessage also reads as null.
        var bad = Assert.Throws<HarborAgentException>(() => AgentClient.ThrowIfError(J("""
            {"error":"x","retryable":"yes","taskTimeoutSec":"1","availableModels":"a","upstreamStatus":"503",
             "upstreamError":"oops","errorMessage":"","modelRef":7}
            """)));
        Assert.Null(bad.Retryable); Assert.Null(bad.TaskTimeoutSec); Assert.Null(bad.AvailableModels);
        Assert.Null(bad.UpstreamStatus); Assert.Null(bad.UpstreamError); Assert.Null(bad.ErrorMessage); Assert.Null(bad.ModelRef);

        // An explicit "error": null counts as success, and the payload is returned unchanged.
        Assert.Equal("ok", AgentClient.ThrowIfError(J("""{"result":"ok","error":null}""")).GetProperty("result").GetString());
    }

    /// <summary>
    /// Task.Yield makes each chunk arrive asynchronously, as a real stream would.
    /// </summary>
    private static async IAsyncEnumerable<InvokeModelChunk> Chunks(params InvokeModelChunk[] chunks)
    {
        foreach (var c in chunks) { await Task.Yield(); yield return c; }
    }

    [Fact]
    public async Task AggregateStream_KeepsTextReasoningEvidence_AndThrowsOnErrorChunk()
    {
        var evidence = new InvokeEvidence("r9", DateTimeOffset.UnixEpoch, "recorded");
        var seen = 0;
        // Chunks of kind reasoning go to Thinking and text chunks are joined ("Hel" + "lo"); the
        // callback runs once per chunk, three times in total.
        var r = await AgentClient.AggregateStreamAsync(Chunks(
            new InvokeModelChunk("thinking ", false, null, null, "reasoning"),
            new InvokeModelChunk("Hel", false, null, null, "text", RequestId: "r9"),
            new InvokeModelChunk("lo", true, 5, null, "text", Evidence: evidence)), _ => seen++);
        // RequestId comes from the middle chunk, and Evidence from the final one.
        Assert.Equal(("Hello", "thinking ", "r9", 3), (r.Text, r.Thinking, r.RequestId, seen));
        Assert.Equal(evidence, r.Evidence);

        // Without any reasoning chunk Thinking stays null rather than empty, and a null callback
        // is accepted.
        var noReasoning = await AgentClient.AggregateStreamAsync(Chunks(new InvokeModelChunk("x", true, null, null, "text")), null);
        Assert.Null(noReasoning.Thinking);

        // An error code on the final chunk makes aggregation throw even after text has arrived,
        // and the exception carries that chunk's fields; content_filtered also sets
        // IsModerationRefusal.
        var e = await Assert.ThrowsAsync<HarborAgentException>(() => AgentClient.AggregateStreamAsync(Chunks(
            new InvokeModelChunk("a", false, null, null, "text"),
            new InvokeModelChunk("", true, null, "content_filtered", "text", Retryable: false, RequestId: "r2",
                AvailableModels: new[] { "m2" }, ModelRef: "m1", RefusedBy: "provider")), null));
        Assert.Equal(("content_filtered", false, "r2", "m1", "provider", true),
            (e.Code, e.Retryable, e.RequestId, e.ModelRef, e.RefusedBy, e.IsModerationRefusal));
        Assert.Equal(new[] { "m2" }, e.AvailableModels);
    }

    [Fact]
    public void MessageBuilder_MentionOffsetsCountCodePoints()
    {
        // Offsets count code points, not UTF-16 units: "hi 😀 " is five code points (six UTF-16
        // units), so the mention starts at 5, and "@Ann" has length 4.
        var built = new MessageBuilder().Text("hi 😀 ").Mention("p1", "Ann").Text("!").Build();
        Assert.Equal(new Recipient("p1", 5, 4), Assert.Single(built.Recipients));
        var block = JsonSerializer.SerializeToElement(built.Contents[0], Wire.Json);
        Assert.Equal("hi 😀 @Ann!", block.GetProperty("data").GetString());
        var mention = block.GetProperty("extra").GetProperty("mentions")[0];
        Assert.Equal((5, 4), (mention.GetProperty("offset").GetInt32(), mention.GetProperty("length").GetInt32()));
        // Text without mentions yields no recipients.
        Assert.Empty(new MessageBuilder().Text("plain").Build().Recipients);
    }

    /// <summary>
    /// Only content_filtered and the image moderation code count as refusals; a rate-limit code and
    /// an empty code do not.
    /// </summary>
    [Theory]
    [InlineData("content_filtered", true)]
    [InlineData("error:image_moderation_blocked", true)]
    [InlineData("error:rate_limited", false)]
    [InlineData("", false)]
    public void ModerationRefusalCode(string code, bool expected) =>
        Assert.Equal(expected, ModelErrorCodes.IsModerationRefusalCode(code));

    /// <summary>
    /// A handler whose delete throws the given exception, so the test can observe how dispatch maps
    /// each kind.
    /// </summary>
    private sealed class StorageHandler(Exception error) : AgentHandlerBase
    {
        public override Task OnStorageDeleteAsync(AgentConnection conn, StorageDelete req, CancellationToken ct) => throw error;
    }

    private static async Task<JsonElement> Storage(Exception error)
    {
        var logs = new List<string>();
        var payload = J("""{"contextId":"c","operator":{"userId":"u","kind":"user"},"idempotencyKey":"k","fileId":"f"}""");
        // Messages are logged into the list, and the reply is serialized with the SDK's own JSON
        // options so the raw text can be compared exactly.
        var r = await AgentConnection.DispatchStorageAsync(new StorageHandler(error), null!, FrameTypes.StorageDelete,
            payload, CancellationToken.None, logs.Add);
        return JsonSerializer.SerializeToElement(r, Wire.Json);
    }

    [Fact]
    public async Task DispatchStorage_MapsExceptions()
    {
        // A full StorageException keeps its code, message, retryable flag, doclibCode and traceId.
        var full = await Storage(new StorageException("conflict", "stale", true, "E409", "t1"));
        Assert.Equal("""{"ok":false,"error":"conflict","message":"stale","retryable":true,"doclibCode":"E409","traceId":"t1"}""",
            full.GetRawText());
        // An empty code falls back to "internal" with retryable false, and the absent doclibCode
        // and traceId are omitted.
        var bare = await Storage(new StorageException("", "boom"));
        Assert.Equal("""{"ok":false,"error":"internal","message":"boom","retryable":false}""", bare.GetRawText());
        // An unimplemented handler yields reason storage_unsupported and no error field.
        var unsupported = await Storage(new HandlerNotImplementedException("OnStorageDeleteAsync"));
        Assert.Equal("""{"ok":false,"reason":"storage_unsupported"}""", unsupported.GetRawText());
        // Any other exception becomes "internal" with its message and no retryable field.
        var other = await Storage(new InvalidOperationException("disk"));
        Assert.Equal("""{"ok":false,"error":"internal","message":"disk"}""", other.GetRawText());
    }

    [Fact]
    public void PayloadBuilders_OmitWhatIsNotGiven()
    {
        // A badge of 0 is sent as clearBadge: true rather than as a badge value.
        Assert.Equal(true, AgentClient.BuildUpdateSidePanelPayload("c", 0, null, false)["clearBadge"]);
        var badge = AgentClient.BuildUpdateSidePanelPayload("c", 3, "T", true);
        // A positive badge is sent as-is, and clearBadge is absent.
        Assert.Equal((3, "T", true, false), (badge["badge"], badge["title"], badge["refresh"], badge.ContainsKey("clearBadge")));
        // A null badge, an empty title and refresh false leave only contextId in the payload.
        Assert.Equal(new[] { "contextId" }, AgentClient.BuildUpdateSidePanelPayload("c", null, "", false).Keys);

        var img = ImagePart.FromBytes("image/png", new byte[] { 1, 2 });
        var fields = new Dictionary<string, string> { ["prompt"] = "p" };
        // No mask key is written when the request has none.
        Assert.False(AgentClient.BuildImageEditPayload("m", new ImageEditRequest(fields, new[] { img }), null).ContainsKey("mask"));
        // Guid.Empty is still written as contextId; only a null context is left out.
        var masked = AgentClient.BuildImageEditPayload("m", new ImageEditRequest(fields, new[] { img }, img), Guid.Empty);
        Assert.Equal(img, masked["mask"]);
        Assert.Equal(Guid.Empty, masked["contextId"]);
    }

    /// <summary>
    /// The file reference is found at the top level, under aside, or under aside.payload; a
    /// reference without a name, or a non-object root, yields null.
    /// </summary>
    [Theory]
    [InlineData("""{"fileRef":{"contextFileId":"f1","name":"a.txt","mimeType":"text/plain"}}""", "a.txt")]
    [InlineData("""{"aside":{"fileRef":{"contextFileId":"f1","name":"b.txt"}}}""", "b.txt")]
    [InlineData("""{"aside":{"payload":{"fileRef":{"name":"c.txt"}}}}""", "c.txt")]
    [InlineData("""{"fileRef":{"contextFileId":"f1"}}""", null)]
    [InlineData("""[1]""", null)]
    public void ParseFileRef_FindsTheRefWhereverItStands(string json, string? name) =>
        Assert.Equal(name, FileHandlerAgent.ParseFileRef(J(json))?.Name);
}
