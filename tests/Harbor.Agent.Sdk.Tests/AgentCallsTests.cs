/*
 * Exercises the agent client's outbound Harbor calls from inside a delivered message, with each
 * test following the same pattern. It registers a canned reply per frame type with Reply, then
 * runs client calls through InAgent. It then checks both the parsed results and the exact JSON
 * payloads the client sent, read back with SentAsync. A registered reply answers every later call
 * of that frame type until another Reply replaces it. SentAsync hands back recorded payloads of
 * one type in the order they were sent, so each read consumes the next one.
 */
using System.Text.Json;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>Jobs 12–21: the agent's calls to Harbor, made while handling a delivered message, answered by the stand-in.</summary>
public class AgentCallsTests
{
    /// <summary>
    /// Shared timestamp text. Tests embed it in reply JSON and compare against DateTimeOffset.Parse
    /// of the same string, so a change here stays consistent on both sides.
    /// </summary>
    private const string At = "2026-01-01T00:00:00+00:00";

    [Fact]
    public async Task Messaging()
    {
        await using var h = await AgentHarness.StartAsync();
        // This one reply answers all four outgoing SendMessage frames in the block below, not only
        // the built message.
        h.Reply(FrameTypes.SendMessage, """{"messageId":"m1","seq":7}""");
        h.Reply(FrameTypes.QueryHistory, """{"messages":[{"messageId":"m1","seq":7,"changeSeq":9,"senderParticipantId":"p","role":"user","contents":[{"type":"text","data":"hi"}],"metadata":null,"timestamp":"t","replyToMessageId":null,"replyToSeq":null,"recalledAt":null,"mentionedParticipantIds":["p2"]}]}""");
        var (sent, history) = await h.InAgent(async c =>
        {
            // The builder's mention offset is counted in code points, not UTF-16 units: "ok 👍 " is
            // o, k, space, emoji, space, which is 5 code points (6 UTF-16 units), so "@Bo" is
            // recorded at offset 5 with length 3.
            var sent = await c.SendBuiltAsync("c", new MessageBuilder().Text("ok 👍 ").Mention("p2", "Bo"));
            // A plain send with a recipient still emits a recipients array, but with null offset
            // and length because no mention text is placed.
            await c.SendTextAsync("c", "plain", "p3");
            // Set and clear status travel as SendMessage frames carrying a "status" content block,
            // which is why the assertions below read them with SentAsync(SendMessage).
            await c.SetStatusAsync("c", "working");
            await c.ClearStatusAsync("c");
            // Only "before" is given, and the sent payload below shows the client fills in a limit
            // of 50.
            return (sent, await c.QueryHistoryAsync("c", before: 5));
        });
        Assert.Equal(new SendResult("m1", 7), sent);
        Assert.Equal(("m1", 9L, "p2"), (history[0].MessageId, history[0].ChangeSeq, history[0].MentionedParticipantIds[0]));
        // Payloads are read in send order, so this first SendMessage read is the built message and
        // the next three are the plain text, set-status and clear-status frames.
        var built = JsonDocument.Parse(await h.SentAsync(FrameTypes.SendMessage)).RootElement;
        Assert.Equal("ok 👍 @Bo", built.GetProperty("contents")[0].GetProperty("data").GetString());
        Assert.Equal("""[{"id":"p2","offset":5,"length":3}]""", built.GetProperty("recipients").GetRawText());
        Assert.Contains("""[{"id":"p3","offset":null,"length":null}]""", await h.SentAsync(FrameTypes.SendMessage));
        Assert.Contains("""[{"type":"status","data":"","extra":{"text":"working","detail":""}}]""", await h.SentAsync(FrameTypes.SendMessage));
        Assert.Contains("""[{"type":"status","data":"","extra":{"clear":true}}]""", await h.SentAsync(FrameTypes.SendMessage));
        Assert.Equal("""{"contextId":"c","before":5,"limit":50}""", await h.SentAsync(FrameTypes.QueryHistory));

        // Replacing the SendMessage reply with an error body makes the next send throw
        // HarborAgentException carrying each error field as sent.
        h.Reply(FrameTypes.SendMessage, """{"error":"context_in_use","errorMessage":"leave the other tab","retryable":true,"requestId":"r1"}""");
        var e = await Assert.ThrowsAsync<HarborAgentException>(() => h.InAgent(c => c.SendTextAsync("c", "again")));
        Assert.Equal(("context_in_use", "leave the other tab", true, "r1"), (e.Code, e.ErrorMessage, e.Retryable, e.RequestId));
        // No reply was registered for the budget frame type, and the harness answers it with the
        // error code "unknown type".
        Assert.Equal("unknown type", (await Assert.ThrowsAsync<HarborAgentException>(() => h.InAgent(c => c.GetBudgetAsync("c")))).Code);
    }

    [Fact]
    public async Task Participants()
    {
        await using var h = await AgentHarness.StartAsync();
        // The raw-string form with $$ allows the At constant to be interpolated while single
        // braces stay literal JSON.
        h.Reply(FrameTypes.GetParticipants, $$"""{"participants":[{"participantId":"p1","instanceLabel":"laptop","joinedAt":"{{At}}"}]}""");
        h.Reply(FrameTypes.Invite, """{"ok":true,"participantId":"p2"}""");
        h.Reply(FrameTypes.RemoveParticipant, """{"ok":true}""");
        h.Reply(FrameTypes.UpdateParticipantProfile, """{"ok":true}""");
        const string instance = """{"instanceId":"i1","online":true,"isActive":false,"lastActiveAt":null,"clientType":"cli","clientVersion":"1","properties":{"mode":"fast"},"toolNames":["t"],"lastSeenAt":null}""";
        h.Reply(FrameTypes.ListClientInstances, $$"""{"items":[{{instance}}]}""");
        // The same instance JSON serves as the list item and as the patch reply, so both results
        // can be checked against one shape.
        h.Reply(FrameTypes.UpdateClientInstanceProperties, instance);
        var (people, invited, removed, instances, patched) = await h.InAgent(async c =>
        {
            var people = await c.GetParticipantsAsync("c");
            var invited = await c.InviteAsync("c", new NameRef("agent", "a1"));
            // The second invite reuses the registered Invite reply, and its payload differs only
            // by the trailing instanceLabel field.
            await c.InviteAsync("c", new NameRef("agent", "a1"), instanceLabel: "laptop");
            // The removal reply has no participantId, so the result compares equal to
            // MemberChangeResult(true) with that field left at its default.
            var removed = await c.RemoveParticipantAsync("c", new NameRef("user", "u1"), "left");
            await c.UpdateParticipantProfileAsync("c", nickname: "Bo");
            return (people, invited, removed, await c.ListClientInstancesAsync("c", "self"),
                await c.UpdateClientInstancePropertiesAsync("c", "self", "i1", new { mode = "fast" }));
        });
        Assert.Equal(new InstanceInfo("p1", "laptop", JoinedAt: DateTimeOffset.Parse(At)), Assert.Single(people.Participants));
        Assert.Equal((new MemberChangeResult(true, "p2"), new MemberChangeResult(true)), (invited, removed));
        Assert.Equal(("i1", "t", "fast"), (instances[0].InstanceId, instances[0].ToolNames[0], instances[0].Properties.GetProperty("mode").GetString()));
        Assert.Equal("cli", patched.ClientType);
        // Invite, remove, tool and list-tools payloads all carry actAs "self", even though no call
        // here passes it.
        Assert.Equal("""{"contextId":"c","target":{"kind":"agent","id":"a1"},"actAs":"self"}""", await h.SentAsync(FrameTypes.Invite));
        Assert.EndsWith(""","instanceLabel":"laptop"}""", await h.SentAsync(FrameTypes.Invite));
        Assert.Equal("""{"contextId":"c","target":{"kind":"user","id":"u1"},"reason":"left","actAs":"self"}""", await h.SentAsync(FrameTypes.RemoveParticipant));
        Assert.Equal("""{"contextId":"c","nickname":"Bo"}""", await h.SentAsync(FrameTypes.UpdateParticipantProfile));
        Assert.Equal("""{"contextId":"c","actAs":"self","instanceId":"i1","patch":{"mode":"fast"}}""", await h.SentAsync(FrameTypes.UpdateClientInstanceProperties));
    }

    [Fact]
    public async Task Contexts()
    {
        await using var h = await AgentHarness.StartAsync();
        h.Reply(FrameTypes.OpenContext, """{"contextId":"c2"}""");
        h.Reply(FrameTypes.ListMyContexts, """{"contexts":[{"contextId":"c1","title":"One"}]}""");
        // One loop registers the same acknowledgement body for three verbs whose results are not
        // inspected.
        foreach (var verb in new[] { FrameTypes.LeaveContext, FrameTypes.CloseContext, FrameTypes.UpdateSidePanel })
            h.Reply(verb, """{"ok":true}""");
        h.Reply(FrameTypes.SetLlmSilence, """{"llmSilence":"silent"}""");
        h.Reply(FrameTypes.VerifyPanelTicket, """{"userId":"u","contextId":"c","issuedAt":17}""");
        h.Reply(FrameTypes.GetAgentSettings, $$"""{"values":{"model":"m1"},"revision":3,"updatedAt":"{{At}}"}""");
        var r = await h.InAgent(async c =>
        {
            // The first argument ends up as parentContextId in the payload, and "Child" as the
            // title. The payload also shows which flags are sent and which defaults apply.
            var opened = await c.OpenContextAsync("c", null, false, "Child");
            var rows = await c.ListMyContextsAsync();
            await c.LeaveContextAsync("c", "done");
            await c.CloseContextAsync("c");
            var silence = await c.SetLlmSilenceAsync("c", "silent");
            // Passing badge 0 is sent as clearBadge true rather than as a numeric badge.
            await c.UpdateSidePanelAsync("c", badge: 0);
            // The last two tuple elements are awaited expressions rather than named locals, so
            // they get no inferred names and are read below as Item4 and Item5.
            return (opened, rows, silence, await c.VerifyPanelTicketAsync("tk"), await c.GetAgentSettingsAsync());
        });
        Assert.Equal(("c2", "silent", 3L, "m1"), (r.opened, r.silence, r.Item5.Revision, r.Item5.Values["model"].GetString()));
        Assert.Equal(new ContextRow("c1", "One"), Assert.Single(r.rows));
        Assert.Equal(new PanelTicket("u", "c", 17), r.Item4);
        Assert.Equal("""{"title":"Child","asOwner":true,"needsTitleDescription":false,"contextLlmEnabled":true,"budgetRequiresApproval":false,"parentContextId":"c"}""",
            await h.SentAsync(FrameTypes.OpenContext));
        Assert.Equal("""{"contextId":"c","reason":"done"}""", await h.SentAsync(FrameTypes.LeaveContext));
        Assert.Equal("""{"contextId":"c","clearBadge":true}""", await h.SentAsync(FrameTypes.UpdateSidePanel));
    }

    [Fact]
    public async Task Tools()
    {
        await using var h = await AgentHarness.StartAsync();
        // One ExecuteTool reply answers both the plain and the routed call, which is why both
        // results report n = 1.
        h.Reply(FrameTypes.ExecuteTool, """{"result":{"n":1}}""");
        h.Reply(FrameTypes.ListTools, """{"tools":[{"toolId":"files/file.fetch"}]}""");
        var (plain, routed, tools) = await h.InAgent(async c => (
            await c.ExecuteToolAsync("c", "calc", new { x = 1 }),
            await c.InvokeToolAsync("calc", new { x = 2 }, "c", origin: "llm", targetInstanceId: "i1"),
            await c.ListToolsAsync("c")));
        Assert.Equal((1, 1), (plain.GetProperty("n").GetInt32(), routed.GetProperty("n").GetInt32()));
        Assert.Equal("files/file.fetch", tools[0].GetProperty("toolId").GetString());
        Assert.Equal("""{"contextId":"c","toolId":"calc","args":{"x":1},"actAs":"self"}""", await h.SentAsync(FrameTypes.ExecuteTool));
        Assert.Equal("""{"contextId":"c","toolId":"calc","args":{"x":2},"actAs":"self","origin":"llm","targetInstanceId":"i1"}""", await h.SentAsync(FrameTypes.ExecuteTool));
        // With no query or limit given, both are still sent explicitly as null.
        Assert.Equal("""{"contextId":"c","query":null,"limit":null,"actAs":"self"}""", await h.SentAsync(FrameTypes.ListTools));
    }

    /// <summary>
    /// A property rather than a field, so every call gets a fresh parameters object. Messages is an
    /// array of anonymous objects serialized as role/content pairs.
    /// </summary>
    private static InvokeModelParams Params => new()
    {
        ModelRef = "m1", Messages = new[] { new { role = "user", content = "hi" } }, EstimatedOutputTokens = 10,
    };

    [Fact]
    public async Task Models()
    {
        await using var h = await AgentHarness.StartAsync();
        h.Reply(FrameTypes.ListModels, """{"models":[{"modelName":"m1","harborName":"openai-chat","description":"d","frontable":true,"multimodal":false,"supportsThinking":true,"thinkingLevels":["low"],"local":false,"inputTokenLimit":1000,"targetCompressTokens":null,"rates":{"inputRate":0.5}}]}""");
        h.Reply(FrameTypes.InvokeModel, """{"text":"call it","finish":"tool_calls","toolCalls":[{"name":"calc","arguments":"{}","callId":"k1"}],"requestId":"r1","usage":{"input":3,"output":4},"thinking":"hmm","evidence":{"requestId":"r1","expiresAt":"2026-01-01T00:00:00+00:00","reason":"recorded"}}""");
        h.Reply(FrameTypes.PinInvokeEvidence, """{"requestId":"r1","pinned":true,"alreadyPinned":false,"auditId":5,"pinnedAt":null}""");
        h.Reply(FrameTypes.QueryModelQueue, """{"modelRef":"m1","kind":"chat","local":true,"nodeClass":"gpu","queue":{"queued":2,"inflight":1,"concurrency":1,"avgSec":null,"estimatedWaitSec":4}}""");
        h.Reply(FrameTypes.QuerySecrecySupport, """{"tools":[{"toolId":"t1","secretAllowed":true}],"agents":[]}""");
        // InvokeModelAsync and InvokeModelFullAsync both hit the single InvokeModel reply. The
        // first returns only the text and the second the whole parsed response.
        var r = await h.InAgent(async c => (await c.ListModelsAsync(), await c.InvokeModelAsync(Params), await c.InvokeModelFullAsync(Params),
            await c.PinInvokeEvidenceAsync("r1", "audit"), await c.QueryModelQueueAsync("m1"), await c.QuerySecrecySupportAsync(new[] { "t1" })));
        Assert.Equal(("m1", 0.5m), (r.Item1[0].ModelName, r.Item1[0].Rates!.InputRate));
        Assert.Equal("call it", r.Item2);
        var full = r.Item3;
        Assert.Equal(("tool_calls", new ModelToolCall("calc", "{}", "k1"), "r1", 4L, "hmm", "recorded"),
            (full.Finish, full.ToolCalls[0], full.RequestId, full.Usage!.Output, full.Thinking, full.Evidence!.Reason));
        Assert.Equal((true, 5L, 4.0, true), (r.Item4.Pinned, r.Item4.AuditId, r.Item5.Queue!.EstimatedWaitSec, r.Item6.Tools[0].SecretAllowed));
        // Non-streaming invocations send stream false.
        Assert.Contains("\"stream\":false", await h.SentAsync(FrameTypes.InvokeModel));
        // The second InvokeModel payload is read and discarded only to advance past it, so the
        // stream payload read later is the right one.
        await h.SentAsync(FrameTypes.InvokeModel);
        Assert.Equal("""{"requestId":"r1","note":"audit"}""", await h.SentAsync(FrameTypes.PinInvokeEvidence));

        // A JSON array reply is delivered as a sequence of stream chunks. The fourth chunk follows
        // the one marked final and must be ignored.
        h.Reply(FrameTypes.InvokeModel, """[{"delta":"let me see","isFinal":false,"phase":"reasoning"},{"delta":"Hel","isFinal":false,"phase":"text"},{"delta":"lo","isFinal":true,"phase":"text","requestId":"r2"},{"delta":"never","isFinal":false,"phase":"text"}]""");
        var (streamed, text, chunks) = await h.InAgent(async c => (await c.InvokeModelStreamFullAsync(Params),
            await c.InvokeModelStreamTextAsync(Params), await c.StreamInvokeModelAsync(Params).CountAsync()));
        // Reasoning-phase deltas collect into Thinking and text-phase deltas into Text: "Hel" plus
        // "lo" gives "Hello". The requestId comes from the final chunk, and the count of 3 shows
        // streaming stops at isFinal.
        Assert.Equal(("Hello", "let me see", "r2", "Hello", 3), (streamed.Text, streamed.Thinking, streamed.RequestId, text, chunks));
        Assert.Contains("\"stream\":true", await h.SentAsync(FrameTypes.InvokeModel));

        // A final chunk that carries an error turns the stream into a HarborAgentException even
        // though earlier text arrived.
        h.Reply(FrameTypes.InvokeModel, """[{"delta":"Hel","isFinal":false,"phase":"text"},{"delta":"","isFinal":true,"phase":"text","error":"content_filtered","refusedBy":"provider"}]""");
        var e = await Assert.ThrowsAsync<HarborAgentException>(() => h.InAgent(c => c.InvokeModelStreamTextAsync(Params)));
        // With error content_filtered and refusedBy provider, the exception reports itself as a
        // moderation refusal.
        Assert.Equal(("content_filtered", "provider", true), (e.Code, e.RefusedBy, e.IsModerationRefusal));
    }

    [Fact]
    public async Task EmbeddingsAndRerank()
    {
        await using var h = await AgentHarness.StartAsync();
        h.Reply(FrameTypes.ListEmbeddingModels, """{"models":[{"modelRef":"e1","name":"E","maxInputTokens":512,"dimension":2,"local":true,"kind":"dense+sparse"}]}""");
        h.Reply(FrameTypes.InvokeEmbedding, """{"kind":"dense+sparse","embeddings":[[0.5,1]],"sparse":[{"indices":[3,9],"values":[0.25,0.75]}],"dim":2,"count":1,"usage":{"input":2}}""");
        h.Reply(FrameTypes.ListRerankModels, """{"models":[{"modelRef":"r1","maxInputTokens":512,"local":true}]}""");
        h.Reply(FrameTypes.InvokeRerank, """{"scores":[0.9,0.1]}""");
        // The two embedding helpers and the full call share one reply. The dense helper returns
        // float vectors, the sparse helper index/value pairs, and the full call everything
        // including usage.
        var r = await h.InAgent(async c => (await c.ListEmbeddingModelsAsync(), await c.InvokeEmbeddingAsync("e1", new[] { "a" }),
            await c.InvokeEmbeddingSparseAsync("e1", new[] { "a" }), await c.InvokeEmbeddingFullAsync("e1", new[] { "a" }, "c"),
            await c.ListRerankModelsAsync(), await c.RerankAsync("q", new[] { "d1", "d2" })));
        Assert.Equal(("dense+sparse", 2), (r.Item1[0].Kind, r.Item1[0].Dimension));
        Assert.Equal(new[] { 0.5f, 1f }, r.Item2[0]);
        // Sparse indices are parsed as unsigned integers, 3 and 9 here.
        Assert.Equal(new uint[] { 3, 9 }, r.Item3[0].Indices);
        Assert.Equal(new[] { 0.25f, 0.75f }, r.Item3[0].Values);
        Assert.Equal(("dense+sparse", 1f, 0.75f, 2, 2L), (r.Item4.Kind, r.Item4.Embeddings![0][1], r.Item4.Sparse![0].Values[1], r.Item4.Dim, r.Item4.Usage!.Input));
        Assert.Equal("r1", r.Item5[0].ModelRef);
        Assert.Equal(new[] { 0.9, 0.1 }, r.Item6);
        // The first embedding call passes no context, so contextId is sent as null ahead of the
        // texts.
        Assert.Equal("""{"modelRef":"e1","contextId":null,"texts":["a"]}""", await h.SentAsync(FrameTypes.InvokeEmbedding));
    }

    [Fact]
    public async Task Images()
    {
        await using var h = await AgentHarness.StartAsync();
        h.Reply(FrameTypes.ListImageModels, """{"models":[{"modelRef":"i1","name":"I","modelName":"img","description":"d","supportsEditing":true,"rates":{"inputRate":null,"imageInputMultiplier":1,"outputMultiplier":2},"isLocal":true}]}""");
        // One image result JSON answers generation and both edits. It holds one base64 entry and
        // one URL entry.
        const string result = """{"response":{"data":[{"b64_json":"AAEC"},{"url":"x"}]},"usage":{"output":1,"charged":5,"modelRef":"i1"}}""";
        h.Reply(FrameTypes.InvokeImage, result);
        h.Reply(FrameTypes.InvokeImageEdit, result);
        // The image part is built from raw bytes, and its Data is what the edit payload below
        // carries for it.
        var png = ImagePart.FromBytes("image/png", new byte[] { 0, 1, 2 }, "a.png");
        var edit = new ImageEditRequest(new Dictionary<string, string> { ["prompt"] = "brighter" }, new[] { png });
        var r = await h.InAgent(async c => (await c.ListImageModelsAsync(),
            await c.GenerateImageAsync("i1", JsonDocument.Parse("""{"prompt":"cat"}""").RootElement),
            await c.EditImageAsync("i1", edit), await c.EditImageAsync("i1", edit with { Mask = png })));
        Assert.Equal((true, 2m), (r.Item1[0].IsLocal, r.Item1[0].Rates.OutputMultiplier));
        // Only the b64_json entry is collected into B64Images, and the URL entry is left out.
        Assert.Equal(new[] { "AAEC" }, r.Item2.B64Images);
        Assert.Equal((5L, "i1"), (r.Item2.Usage!.Charged, r.Item2.Usage.ModelRef));
        Assert.Equal("""{"modelRef":"i1","body":{"prompt":"cat"}}""", await h.SentAsync(FrameTypes.InvokeImage));
        Assert.Equal("""{"modelRef":"i1","fields":{"prompt":"brighter"},"images":[{"mimeType":"image/png","data":"AAEC","fileName":"a.png"}]}""",
            await h.SentAsync(FrameTypes.InvokeImageEdit));
        // The first edit payload was consumed above, so this read is the masked edit.
        Assert.Contains("\"mask\":{", await h.SentAsync(FrameTypes.InvokeImageEdit));
        // The helper adds the description under "extra" on an existing block dictionary.
        // Serializing with Wire.Json keeps the keys in insertion order.
        var block = Blocks.WithImageDescription(new() { ["type"] = "image", ["data"] = png.Data }, "a cat");
        Assert.Equal("""{"type":"image","data":"AAEC","extra":{"description":"a cat"}}""", JsonSerializer.Serialize(block, Wire.Json));
    }

    [Fact]
    public async Task NamesAndDirectory()
    {
        await using var h = await AgentHarness.StartAsync();
        h.Reply(FrameTypes.ResolveNames, """{"results":[{"kind":"user","id":"u1","displayName":"Ann Lee","found":true,"info":null}]}""");
        h.Reply(FrameTypes.QueryDirectory, """{"users":[{"id":"u1","displayName":"Ann"}],"departments":[{"deptId":"d1","name":"Ops","childDeptCount":2}],"agents":[{"agentId":"a1","displayName":"Echo","description":"e","capabilities":["chat"],"isInvitable":true,"isMentionable":true,"source":"local"}]}""");
        var (names, name, dir) = await h.InAgent(async c => (await c.ResolveNamesAsync("c", new[] { new NameRef("user", "u1") }),
            await c.ResolveNameAsync("c", "user", "u1"), await c.QueryDirectoryAsync("all", "an")));
        Assert.Equal(("Ann Lee", true, "Ann Lee"), (names[0].DisplayName, names[0].Found, name));
        Assert.Equal(("Ann", 2, "chat"), (dir.Users[0].DisplayName, dir.Departments[0].ChildDeptCount, dir.Agents[0].Capabilities[0]));
        Assert.Equal("""{"contextId":"c","refs":[{"kind":"user","id":"u1"}],"includeDetails":false}""", await h.SentAsync(FrameTypes.ResolveNames));
        // A null entry in the results array makes the single-name helper return an empty string
        // instead of throwing.
        h.Reply(FrameTypes.ResolveNames, """{"results":[null]}""");
        Assert.Equal("", await h.InAgent(c => c.ResolveNameAsync("c", "user", "u9")));
    }

    [Fact]
    public async Task UserIdentity_WaitCompletesWithTheDecisionFrame_OrTimesOut()
    {
        await using var h = await AgentHarness.StartAsync();
        h.Reply(FrameTypes.CanFetchUserIdentity, """{"allow":true}""");
        h.Reply(FrameTypes.RequestUserIdentity, $$"""{"requestId":"q1","status":"pending","expiresAt":"{{At}}"}""");
        // The explicit requestId is echoed back by the reply registered above and shows up in the
        // returned pending record.
        var (allowed, pending) = await h.InAgent(async c => (await c.CanFetchUserIdentityAsync(),
            await c.RequestUserIdentityAsync("c", "p1", "u1", "sign the form", requestId: "q1")));
        Assert.True(allowed);
        Assert.Equal(new IdentityConsentPending("q1", "pending", DateTimeOffset.Parse(At)), pending);
        // The first RequestUserIdentity call is consumed here, so the next NextCallAsync sees the
        // one made by the waiting call.
        await h.Harbor.NextCallAsync(FrameTypes.RequestUserIdentity);

        // Started without awaiting so the test can answer it. The call stays pending until a
        // matching decision frame arrives or the timeout passes.
        var wait = h.InAgent(c => c.RequestUserIdentityAndWaitAsync("c", "p1", "u1", "sign", TimeSpan.FromSeconds(10)));
        // No requestId was passed to the waiting call, so the test reads the one actually sent and
        // echoes it in the decision frame.
        var requestId = (await h.Harbor.NextCallAsync(FrameTypes.RequestUserIdentity)).Payload!.Value.GetProperty("requestId").GetString();
        // Delivering the decision is a separate inbound frame, and the agent acknowledges it with
        // {"ok":true} before the wait completes.
        Assert.Equal("""{"ok":true}""", (await h.Harbor.SendAsync(FrameTypes.DeliverUserIdentityDecision, new
        {
            requestId, contextId = "c", agentParticipantId = "p1", userId = "u1", decision = "granted",
            identity = new Dictionary<string, string> { ["name"] = "Ann" },
        })).GetRawText());
        var decision = await wait;
        Assert.Equal((true, "Ann"), (decision.IsGranted, decision.Identity!["name"]));

        // No decision is delivered this time, so after 200 milliseconds the wait fails with
        // TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() =>
            h.InAgent(c => c.RequestUserIdentityAndWaitAsync("c", "p1", "u1", "sign", TimeSpan.FromMilliseconds(200))));
    }

    [Fact]
    public async Task DeliveryAndProposals()
    {
        await using var h = await AgentHarness.StartAsync();
        foreach (var verb in new[] { FrameTypes.AckDelivery, FrameTypes.ResolveProposal, FrameTypes.DelegateProposal })
            h.Reply(verb, """{"ok":true}""");
        h.Reply(FrameTypes.ScheduleReminder, $$"""{"reminderId":"r1","dueAt":"{{At}}"}""");
        var reminder = await h.InAgent(async c =>
        {
            await c.AckDeliveryAsync("c", 4);
            // Passing a participant adds participantId to the ack payload, while the first ack
            // leaves the field out entirely.
            await c.AckDeliveryAsync("c", 5, "p1");
            await c.ResolveProposalAsync("c", "pr1", "reject", "no");
            await c.DelegateProposalAsync("c", "pr1", "p2");
            // The 90-second TimeSpan is sent as delaySec 90. The omitted participant is sent as an
            // explicit null, unlike the ack.
            return await c.ScheduleReminderAsync("c", TimeSpan.FromSeconds(90), "ping");
        });
        Assert.Equal(("r1", DateTimeOffset.Parse(At)), reminder);
        Assert.Equal("""{"contextId":"c","changeSeq":4}""", await h.SentAsync(FrameTypes.AckDelivery));
        Assert.Equal("""{"contextId":"c","changeSeq":5,"participantId":"p1"}""", await h.SentAsync(FrameTypes.AckDelivery));
        Assert.Equal("""{"contextId":"c","proposalId":"pr1","action":"reject","reason":"no"}""", await h.SentAsync(FrameTypes.ResolveProposal));
        Assert.Equal("""{"contextId":"c","proposalId":"pr1","participantId":"p2"}""", await h.SentAsync(FrameTypes.DelegateProposal));
        Assert.Equal("""{"contextId":"c","delaySec":90,"payload":"ping","participantId":null}""", await h.SentAsync(FrameTypes.ScheduleReminder));
    }
}
