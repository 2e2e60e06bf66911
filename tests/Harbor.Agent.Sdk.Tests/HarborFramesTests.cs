using System.Collections.Concurrent;
using System.Text.Json;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>Jobs 2–11: Harbor's frames sent by the stand-in to a real agent, and what the agent answers.</summary>
public class HarborFramesTests
{
    /// <summary>
    /// The operator fields shared by the storage requests, without braces, so a test can wrap it as
    /// "{" + Op + fields + "}"; the spaces at both ends are harmless to JSON and keep the content
    /// from touching the raw literal's quotes.
    /// </summary>
    private const string Op = """ "contextId":"c","operator":{"userId":"u","kind":"user"},"idempotencyKey":"k" """;
    /// <summary>
    /// The expiry timestamp returned by the download-url handler; the storage test expects this
    /// exact text back, so the serializer must round-trip the offset format unchanged.
    /// </summary>
    private const string At = "2026-01-01T00:00:00+00:00";

    /// <summary>Implements every frame: records what it received, answers with the fields set.</summary>
    private sealed class FrameAgent : ToolpackRouter
    {
        /// <summary>
        /// Concurrent because the handlers run on the agent's own tasks while the test thread reads
        /// the queue.
        /// </summary>
        public readonly ConcurrentQueue<object> Seen = new();
        /// <summary>
        /// When set, every recording handler still enqueues its request and then returns a faulted
        /// task; tests set it midway to switch from success to failure.
        /// </summary>
        public Exception? Fail;
        public DryRunResult DryRun = new(DryRunVerdicts.Can);
        public ResolveResult Resolve = ResolveResult.Unsupported;
        public string Summary = "the gist";
        /// <summary>
        /// Set to null to test how the router treats a missing approval; the handler passes it on
        /// with the null-forgiving operator.
        /// </summary>
        public BudgetApproval? Budget = BudgetApproval.Approve("fits");

        private Task Record(object o)
        {
            Seen.Enqueue(o);
            // A faulted task rather than a throw, so the exception surfaces when the router awaits
            // the handler.
            return Fail is null ? Task.CompletedTask : Task.FromException(Fail);
        }

        /// <summary>
        /// Awaits the recording first, so a set Fail throws before the result is returned.
        /// </summary>
        private async Task<T> Record<T>(object o, T result) { await Record(o); return result; }

        public override async Task OnDeliverMessageAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct)
        {
            await Record(m);
            // Only the text "call" makes the handler send a message back, which the trace-id test
            // uses to see the trace id on the agent's own calls.
            if (m.Text == "call") await new AgentClient(conn).SendTextAsync(m.ContextId, "on it", ct: ct);
        }
        /// <summary>
        /// The dry-run and resolve handlers do not record, so an empty Seen shows the normal
        /// delivery handler was skipped.
        /// </summary>
        public override Task<DryRunResult> OnDryRunAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct) => Task.FromResult(DryRun);
        public override Task<ResolveResult> OnResolveInstanceAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct) => Task.FromResult(Resolve);
        public override Task<CheckPermissionResult> OnCheckPermissionAsync(AgentConnection conn, CheckPermissionRequest p, CancellationToken ct) => Record(p, new CheckPermissionResult(true, 30));
        public override Task OnDeliverPendingNotificationAsync(AgentConnection conn, PendingNotification n, CancellationToken ct) => Record(n);
        public override Task OnContextLifecycleAsync(AgentConnection conn, ContextLifecycle e, CancellationToken ct) => Record(e);
        public override Task OnResyncAsync(AgentConnection conn, ResyncContexts r, CancellationToken ct) => Record(r);
        public override Task OnContextStyleAsync(AgentConnection conn, NotifyContextStyle s, CancellationToken ct) => Record(s);
        public override Task OnContextSecrecyAsync(AgentConnection conn, NotifyContextSecrecy s, CancellationToken ct) => Record(s);
        public override Task OnLlmSilenceAsync(AgentConnection conn, NotifyLlmSilence s, CancellationToken ct) => Record(s);
        public override Task OnParticipantReadAsync(AgentConnection conn, NotifyParticipantRead r, CancellationToken ct) => Record(r);
        public override Task OnAutostartAsync(AgentConnection conn, NotifyAutostart s, CancellationToken ct) => Record(s);
        public override Task OnReminderAsync(AgentConnection conn, DeliverReminder r, CancellationToken ct) => Record(r);
        public override Task OnAgentSettingsAsync(AgentConnection conn, NotifyAgentSettings s, CancellationToken ct) => Record(s);
        public override Task OnContextClosingAsync(AgentConnection conn, ContextClosing e, CancellationToken ct) => Record(e);
        public override Task<string> OnSceneSummaryRequestedAsync(AgentConnection conn, RequestSceneSummary r, CancellationToken ct) => Record(r, Summary);
        public override Task OnRestoreSceneAsync(AgentConnection conn, RestoreScene s, CancellationToken ct) => Record(s);
        public override Task<BudgetApproval> OnApproveBudgetAsync(AgentConnection conn, ApproveBudgetRequest r, CancellationToken ct) => Record(r, Budget!);
        public override Task OnStorageEnsureContainerAsync(AgentConnection conn, StorageEnsureContainer req, CancellationToken ct) => Record(req);
        public override Task<StorageBeginUploadResult> OnStorageBeginUploadAsync(AgentConnection conn, StorageBeginUpload req, CancellationToken ct) => Record(req, new StorageBeginUploadResult("http://up", "tk", 1024));
        public override Task<StorageCommitUploadResult> OnStorageCommitUploadAsync(AgentConnection conn, StorageCommitUpload req, CancellationToken ct) => Record(req, new StorageCommitUploadResult("f1", 10));
        public override Task OnStorageAbortUploadAsync(AgentConnection conn, StorageAbortUpload req, CancellationToken ct) => Record(req);
        public override Task<StorageDownloadUrlResult> OnStorageGetDownloadUrlAsync(AgentConnection conn, StorageGetDownloadUrl req, CancellationToken ct) => Record(req, new StorageDownloadUrlResult("http://down", DateTimeOffset.Parse(At)));
        public override Task OnStorageRenameAsync(AgentConnection conn, StorageRename req, CancellationToken ct) => Record(req);
        public override Task OnStorageDeleteAsync(AgentConnection conn, StorageDelete req, CancellationToken ct) => Record(req);
        public override Task<StorageCopyResult> OnStorageCopyAsync(AgentConnection conn, StorageCopy req, CancellationToken ct) => Record(req, new StorageCopyResult("f2"));
        public override Task<StorageElevateContextResult> OnStorageElevateContextAsync(AgentConnection conn, StorageElevateContext req, CancellationToken ct) => Record(req, new StorageElevateContextResult(new[] { new StorageFailedItem("f3", "locked") }));
        public override Task<StorageDeleteContainerResult> OnStorageDeleteContainerAsync(AgentConnection conn, StorageDeleteContainer req, CancellationToken ct) => Record(req, new StorageDeleteContainerResult(4));
        public override Task<StorageListResult> OnStorageListAsync(AgentConnection conn, StorageList req, CancellationToken ct) => Record(req, new StorageListResult(new[] { new StorageFileInfo("f1", "a.txt", 10, "text/plain", false, "u", null) }));
    }

    /// <summary>
    /// Clone gives an element that no longer depends on the JsonDocument it came from.
    /// </summary>
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// A string payload is parsed as JSON, so it is sent as written instead of being serialized as
    /// a JSON string; the result is the raw text of the agent's reply payload.
    /// </summary>
    private static async Task<string> Answer(AgentHarness h, string type, object payload) =>
        (await h.Harbor.SendAsync(type, payload is string s ? J(s) : payload)).GetRawText();

    /// <summary>
    /// Adds a boolean flag such as dryRun to the standard message, which turns a delivery into a
    /// dry-run or resolve request.
    /// </summary>
    private static Dictionary<string, object?> Flagged(string flag) { var m = AgentHarness.Message("hi"); m[flag] = true; return m; }

    [Fact]
    public async Task DeliverMessage_ReachesHandler_AndItsCallsCarryTheFramesTraceId()
    {
        var agent = new FrameAgent();
        await using var h = await AgentHarness.StartAsync(agent);
        // Without a reply for SendMessage, the handler's outgoing call for "call" would have
        // nothing to complete it.
        h.Harbor.SetReply(FrameTypes.SendMessage, new { messageId = "m1", seq = 1 });

        var answer = await h.Harbor.RequestAsync(FrameTypes.DeliverMessage, AgentHarness.Message("call"), traceId: "t-42");
        Assert.Equal("""{"ok":true}""", answer.Payload!.Value.GetRawText());
        // The reply frame carries the request's trace id back.
        Assert.Equal("t-42", answer.TraceId);
        var m = Assert.IsType<DeliverMessage>(Assert.Single(agent.Seen));
        Assert.Equal(("call", "u-1", 1L), (m.Text, m.OriginatingPrincipal.Id, m.ChangeSeq));
        // The message sent from inside the handler carries the same trace id as the delivery that
        // caused it.
        Assert.Equal("t-42", (await h.Harbor.NextCallAsync(FrameTypes.SendMessage)).TraceId);
    }

    [Theory]
    [InlineData(null, """{"ok":false,"reason":"busy"}""")]
    [InlineData("capacity", """{"ok":false,"reason":"busy","kind":"capacity"}""")]
    public async Task DeliverMessage_RejectedTask(string? kind, string expected)
    {
        await using var h = await AgentHarness.StartAsync(new FrameAgent { Fail = new TaskRejectedException("busy", kind) });
        // With kind null, the reply has no kind field at all; with "capacity" it is added after
        // the reason.
        Assert.Equal(expected, await Answer(h, FrameTypes.DeliverMessage, AgentHarness.Message("hi")));
    }

    [Theory]
    [InlineData("can", null, null, """{"ok":true,"verdict":"can"}""")]
    [InlineData("cannot", "no_tool", "needs a scanner", """{"ok":false,"verdict":"cannot","error":"no_tool","reason":"needs a scanner"}""")]
    [InlineData(null, null, null, """{"ok":true,"verdict":"unsupported"}""")]
    public async Task DryRun_AnswersTheVerdictWithoutDelivering(string? verdict, string? error, string? reason, string expected)
    {
        var agent = new FrameAgent { DryRun = new DryRunResult(verdict ?? "", error, reason) };
        // A null verdict starts a WorkAgent, which does not override dry-run handling, so the
        // reply is "unsupported"; the unused FrameAgent still gives Assert.Empty an empty Seen.
        await using var h = await AgentHarness.StartAsync(verdict is null ? new WorkAgent() : agent);
        // "cannot" turns ok to false and adds error and reason; "can" and the unsupported case
        // carry the verdict alone.
        Assert.Equal(expected, await Answer(h, FrameTypes.DeliverMessage, Flagged("dryRun")));
        Assert.Empty(agent.Seen);
    }

    [Theory]
    [InlineData("existing", "p1", null, null, """{"ok":true,"resolve":"existing","participantId":"p1"}""")]
    [InlineData("new", null, "laptop", "routes to the laptop", """{"ok":true,"resolve":"new","instanceLabel":"laptop","routingNote":"routes to the laptop"}""")]
    [InlineData("new", null, null, "", """{"ok":true,"resolve":"new"}""")]
    [InlineData("error", null, null, null, """{"ok":false,"verdict":"error","reason":"R","error":"E"}""")]
    [InlineData("maybe", "p1", null, null, """{"ok":true,"resolve":"unsupported"}""")]
    public async Task ResolveInstance_MapsTheVerdict(string verdict, string? participantId, string? label, string? note, string expected)
    {
        // Reason "R" and error "E" are given in every case but appear only in the "error"
        // verdict's reply; an empty routing note is left out like a null one, and the unknown
        // verdict "maybe" maps to unsupported and drops the participant id.
        var agent = new FrameAgent { Resolve = new ResolveResult(verdict, participantId, label, note, "R", "E") };
        await using var h = await AgentHarness.StartAsync(agent);
        Assert.Equal(expected, await Answer(h, FrameTypes.DeliverMessage, Flagged("resolveInstance")));
    }

    [Fact]
    public async Task ProvidedTool_RoutedByNameWithinItsTimeoutWindow_UnknownIsNotFound()
    {
        var router = new WorkAgent();
        InvokeProvidedToolRequest? seen = null;
        // The first registration under "reverse" is replaced by the second, so the manifest holds
        // one tool with no description, and the call reaches the second delegate.
        router.Register(new ProvidedTool { ToolName = "reverse", DescriptionForLlm = "stale" }, _ => Task.FromResult<object?>("stale"));
        router.Register(new ProvidedTool { ToolName = "reverse" }, t =>
        {
            seen = t;
            return Task.FromResult<object?>(new { text = new string(t.Args.GetProperty("text").GetString()!.Reverse().ToArray()) });
        });
        Assert.Null(Assert.Single(router.ManifestTools()).DescriptionForLlm);
        await using var h = await AgentHarness.StartAsync(router);
        var before = DateTimeOffset.UtcNow;
        Assert.Equal("""{"text":"cba"}""", await Answer(h, FrameTypes.InvokeProvidedTool,
            new { toolName = "reverse", args = new { text = "abc" }, invokerInfo = new { }, callId = "c1", timeoutSec = 5 }));
        // timeoutSec 5 gives a five-second effective timeout and a token that can be cancelled.
        Assert.Equal((TimeSpan.FromSeconds(5), true), (seen!.EffectiveTimeout, seen.CancellationToken.CanBeCanceled));
        // The deadline is taken between the two clock reads, so it must lie in that window shifted
        // by five seconds.
        Assert.InRange(seen.Deadline!.Value, before.AddSeconds(5), DateTimeOffset.UtcNow.AddSeconds(5));
        // This call has no timeoutSec; an unknown tool name gets an error reply, not a thrown
        // fault.
        Assert.Equal("""{"error":"tool_not_found"}""", await Answer(h, FrameTypes.InvokeProvidedTool,
            new { toolName = "nope", args = new { }, invokerInfo = new { }, callId = "c2" }));
    }

    [Theory]
    [InlineData(FrameTypes.CheckPermission, """{"perm":"files.read","subjectKind":"user","userId":"u"}""",
        """{"allow":true,"cacheSeconds":30}""", """{"reason":"internal_error"}""")]
    [InlineData(FrameTypes.DeliverPendingNotification, """{"deliveryId":"d","contextId":"c","kind":"orchestration","proposalId":null,"payloadJson":"{}"}""",
        """{"ok":true}""", """{"ok":false,"reason":"handler_not_implemented"}""")]
    [InlineData(FrameTypes.RestoreScene, """{"contextId":"c","participantId":"p","sourceContextId":"s","sourceParticipantId":"sp","shareId":null,"summary":"S","messageCount":3}""",
        """{"ok":true}""", """{"ok":false,"reason":"scene_restore_unsupported"}""")]
    [InlineData(FrameTypes.RequestSceneSummary, """{"sourceContextId":"s","participantId":"p","messages":[],"maxChars":100}""",
        """{"summary":"the gist"}""", """{"ok":false,"reason":"scene_restore_unsupported"}""")]
    [InlineData(FrameTypes.ApproveBudget, """{"childContextId":"c","parentContextId":"p","deltaTokens":500,"reason":"more","parentRemaining":1000}""",
        """{"approved":true,"reason":"fits"}""", """{"approved":false,"reason":"handler_not_implemented"}""")]
    public async Task ImplementedAndUnimplementedHandlers(string type, string payload, string implemented, string unimplemented)
    {
        // Each frame runs twice: first against FrameAgent, which answers from its fields, then
        // against a WorkAgent, which gives the fixed reply for that frame type when the handler is
        // not overridden.
        var agent = new FrameAgent();
        await using (var h = await AgentHarness.StartAsync(agent))
            Assert.Equal(implemented, await Answer(h, type, payload));
        // Seen is checked after the first harness is disposed, so the frame reached the handler
        // exactly once.
        Assert.Single(agent.Seen);
        await using (var h = await AgentHarness.StartAsync(new WorkAgent()))
            Assert.Equal(unimplemented, await Answer(h, type, payload));
    }

    [Fact]
    public async Task SceneSummary_BlankIsEmpty()
    {
        // A summary of only whitespace counts as empty and is refused instead of being sent back.
        await using var h = await AgentHarness.StartAsync(new FrameAgent { Summary = "  " });
        Assert.Equal("""{"ok":false,"reason":"empty_summary"}""", await Answer(h, FrameTypes.RequestSceneSummary,
            """{"sourceContextId":"s","participantId":"p","messages":[],"maxChars":100}"""));
    }

    [Theory]
    [InlineData(FrameTypes.NotifyContextLifecycle, nameof(ContextLifecycle), """{"contextId":"c","event":"participant.joined","participantId":"p","participantKind":"user","isSelf":false,"reason":null}""")]
    [InlineData(FrameTypes.ResyncContexts, nameof(ResyncContexts), """{"contexts":[{"contextId":"c","title":"T","status":"open","contextLlmEnabled":true,"lastActivityAt":"x","llmSilence":"silent"}]}""")]
    [InlineData(FrameTypes.NotifyContextStyle, nameof(NotifyContextStyle), """{"contextId":"c","personaCode":"pc","personaDisplayName":"P","styleForAgent":"terse","replyLanguage":"en"}""")]
    [InlineData(FrameTypes.NotifyContextSecrecy, nameof(NotifyContextSecrecy), """{"contextId":"c","secret":true,"changedAt":"2026-01-01T00:00:00+00:00"}""")]
    [InlineData(FrameTypes.NotifyLlmSilence, nameof(NotifyLlmSilence), """{"contextId":"c","llmSilence":"silent"}""")]
    [InlineData(FrameTypes.NotifyParticipantRead, nameof(NotifyParticipantRead), """{"contextId":"c","participantId":"p","userId":"u","lastSeenSeq":5}""")]
    [InlineData(FrameTypes.NotifyAutostart, nameof(NotifyAutostart), """{"enabled":true,"reason":"boot","harborStartedAt":"2026-01-01T00:00:00+00:00"}""")]
    [InlineData(FrameTypes.DeliverReminder, nameof(DeliverReminder), """{"reminderId":"r","contextId":"c","participantId":"p","payload":"x","scheduledAt":"2026-01-01T00:00:00+00:00","dueAt":"2026-01-01T00:00:00+00:00"}""")]
    [InlineData(FrameTypes.NotifyAgentSettings, nameof(NotifyAgentSettings), """{"values":{"k":1},"revision":2,"updatedAt":"2026-01-01T00:00:00+00:00"}""")]
    public async Task Notifications_ReachTheHandlerTyped(string type, string record, string payload)
    {
        var agent = new FrameAgent();
        await using var h = await AgentHarness.StartAsync(agent);
        // Every notification gets the same plain ok reply; what differs is the typed record the
        // handler receives.
        Assert.Equal("""{"ok":true}""", await Answer(h, type, payload));
        var seen = Assert.Single(agent.Seen);
        Assert.Equal(record, seen.GetType().Name);
        // Serializing the record back with Wire.Json and comparing it to the sent payload shows
        // that each field name and value survived the typed mapping.
        AssertHolds(J(payload), JsonSerializer.SerializeToElement(seen, Wire.Json));
    }

    /// <summary>Every value of <paramref name="sent"/> stands in <paramref name="received"/>.</summary>
    private static void AssertHolds(JsonElement sent, JsonElement received)
    {
        // Objects recurse per sent property, and GetProperty throws when the record lacks a name;
        // arrays are paired element by element, and Zip stops at the shorter array, so their
        // lengths are not compared; scalars must match as raw text.
        if (sent.ValueKind == JsonValueKind.Object)
            foreach (var p in sent.EnumerateObject()) AssertHolds(p.Value, received.GetProperty(p.Name));
        else if (sent.ValueKind == JsonValueKind.Array)
            foreach (var (s, r) in sent.EnumerateArray().Zip(received.EnumerateArray())) AssertHolds(s, r);
        else Assert.Equal(sent.GetRawText(), received.GetRawText());
    }

    [Fact]
    public async Task ContextClosing_ReachesHandlerWithNoReply_UnknownFrame_AndHandlerErrors()
    {
        var agent = new FrameAgent();
        await using var h = await AgentHarness.StartAsync(agent);
        // ContextClosing is one-way, so there is no reply to await; the loop below polls Seen
        // instead.
        await h.Harbor.SendOneWayAsync(FrameTypes.ContextClosing, J("""{"contextId":"c","graceSec":5,"reason":"done"}"""));
        // The loop polls for up to 100 times 20 ms, about two seconds, and stops as soon as the
        // handler has recorded the frame.
        for (var i = 0; i < 100 && agent.Seen.IsEmpty; i++) await Task.Delay(20);
        Assert.Equal(new ContextClosing("c", 5, "done"), Assert.Single(agent.Seen));

        // A frame type with no handler gets a reason that names the type.
        Assert.Equal("""{"reason":"unknown_frame:Bogus"}""", await Answer(h, "Bogus", new { }));
        // A HarborAgentException from a handler becomes the reply's reason, carrying its code.
        agent.Fail = new HarborAgentException("context_gone");
        Assert.Equal("""{"reason":"context_gone"}""", await Answer(h, FrameTypes.NotifyLlmSilence, """{"contextId":"c","llmSilence":"off"}"""));
        Assert.DoesNotContain(h.Harbor.Calls, f => f.Type == FrameTypes.ContextClosing);
    }

    [Theory]
    [InlineData(FrameTypes.StorageEnsureContainer, "", "{}")]
    [InlineData(FrameTypes.StorageBeginUpload, ""","name":"a.txt","mimeType":"text/plain","byteSize":10,"secret":false""", """{"uploadUrl":"http://up","ticket":"tk","partSize":1024}""")]
    [InlineData(FrameTypes.StorageCommitUpload, ""","ticket":"tk" """, """{"fileId":"f1","byteSize":10}""")]
    [InlineData(FrameTypes.StorageAbortUpload, ""","ticket":"tk" """, "{}")]
    [InlineData(FrameTypes.StorageGetDownloadUrl, ""","fileId":"f1","ttlSec":60""", """{"url":"http://down","expiresAt":"2026-01-01T00:00:00+00:00"}""")]
    [InlineData(FrameTypes.StorageRename, ""","fileId":"f1","newName":"b.txt" """, "{}")]
    [InlineData(FrameTypes.StorageDelete, ""","fileId":"f1" """, "{}")]
    [InlineData(FrameTypes.StorageCopy, ""","sourceFileId":"f1","name":"c.txt","secret":true""", """{"fileId":"f2"}""")]
    [InlineData(FrameTypes.StorageElevateContext, "", """{"failed":[{"fileId":"f3","reason":"locked"}]}""")]
    [InlineData(FrameTypes.StorageDeleteContainer, ""","maxFiles":100""", """{"remaining":4}""")]
    [InlineData(FrameTypes.StorageList, "", """{"files":[{"fileId":"f1","name":"a.txt","byteSize":10,"mimeType":"text/plain","secret":false,"uploaderId":"u","createdAt":null}]}""")]
    public async Task Storage_HandlerResultsOnTheWire(string type, string fields, string expected)
    {
        var agent = new FrameAgent();
        await using var h = await AgentHarness.StartAsync(agent);
        // Each request is the shared operator fields plus that frame's own fields; handlers with
        // no result are answered with an empty object.
        Assert.Equal(expected, await Answer(h, type, "{" + Op + fields + "}"));
        // The dynamic access works for every storage request type, as long as each one exposes an
        // Operator with a UserId parsed from the shared fields.
        Assert.Equal("u", ((dynamic)Assert.Single(agent.Seen)).Operator.UserId);
    }

    [Fact]
    public async Task Storage_UnimplementedIsUnsupported()
    {
        await using var h = await AgentHarness.StartAsync(new WorkAgent());
        // The storage request goes to a handler that is not overridden, so the reply is a refusal
        // instead of an error.
        Assert.Equal("""{"ok":false,"reason":"storage_unsupported"}""", await Answer(h, FrameTypes.StorageList, "{" + Op + "}"));
    }

    [Fact]
    public async Task Budget_NullOrThrowingApproverDeclines_RequestAndState()
    {
        const string ask = """{"childContextId":"c","parentContextId":"p","deltaTokens":500,"reason":"more","parentRemaining":null}""";
        const string declined = """{"approved":false,"reason":"budget request declined"}""";
        var agent = new FrameAgent { Budget = null };
        await using (var approver = await AgentHarness.StartAsync(agent))
        {
            Assert.Equal(declined, await Answer(approver, FrameTypes.ApproveBudget, ask));
            // Fail is set while Budget is still null, so the handler throws before it returns; the
            // exception's message does not reach the reply, which is the same fixed decline as for
            // null.
            agent.Fail = new InvalidOperationException("ledger offline");
            Assert.Equal(declined, await Answer(approver, FrameTypes.ApproveBudget, ask));
        }
        await using var h = await AgentHarness.StartAsync();
        // The second half is the agent's own side: the budget calls it makes to Harbor, answered
        // by these canned replies.
        h.Harbor.SetReply(FrameTypes.RequestBudget, new { outcome = "approved", granted = 100, grantedTotal = 1100, remaining = 900, approverReason = "ok" });
        h.Harbor.SetReply(FrameTypes.GetBudget, new { total = 1100, used = 200, reserved = 0, remaining = 900, level = "ok",
            frozen = false, warnAtPercent = 50, criticalAtPercent = 80 });
        var (grant, state) = await h.InAgent(async c => (await c.RequestBudgetAsync("c", 100, "more"), await c.GetBudgetAsync("c")));
        Assert.Equal(new BudgetGrant("approved", 100, 1100, 900, "ok"), grant);
        // Approved is derived from the outcome text "approved".
        Assert.True(grant.Approved);
        Assert.Equal(new BudgetState(1100, 200, 0, 900, "ok", false, 50, 80), state);
        // The request sends only the context, delta and reason.
        Assert.Equal("""{"contextId":"c","deltaTokens":100,"reason":"more"}""",
            (await h.Harbor.NextCallAsync(FrameTypes.RequestBudget)).Payload!.Value.GetRawText());
    }
}
