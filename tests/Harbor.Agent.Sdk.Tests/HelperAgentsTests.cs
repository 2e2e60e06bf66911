using System.Collections.Concurrent;
using System.Text.Json;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>Jobs 25 and 26: choice questions and the file handler agent.</summary>
public class HelperAgentsTests
{
    private const string Ok = """{"ok":true}""";

    private sealed class ChoiceAgent : WorkAgent
    {
        public readonly ChoiceBroker Broker = new();
        /// <summary>
        /// Messages the broker takes as choice answers stop here; every other delivery falls
        /// through to WorkAgent's queue, so InAgent work still runs.
        /// </summary>
        public override Task OnDeliverMessageAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct) =>
            Broker.TryHandle(m) ? Task.CompletedTask : base.OnDeliverMessageAsync(conn, m, ct);
    }

    private static async Task<JsonElement> SentMessage(AgentHarness h) =>
        JsonDocument.Parse(await h.SentAsync(FrameTypes.SendMessage)).RootElement;

    /// <summary>Answers the choice question in <paramref name="sent"/> with the option whose content is <paramref name="text"/>.</summary>
    private static async Task<string> AnswerChoice(AgentHarness h, JsonElement sent, string text)
    {
        // The choice block is the last content element; its extra holds the choice id and the
        // options.
        var extra = sent.GetProperty("contents").EnumerateArray().Last().GetProperty("extra");
        var choiceId = extra.GetProperty("choiceId").GetString()!;
        var option = extra.GetProperty("options").EnumerateArray().First(o => o.GetProperty("content").GetString() == text);
        // changeSeq 2 gives the answer its own message ref, msg-2, apart from the first delivery.
        await h.Harbor.SendAsync(FrameTypes.DeliverMessage, AgentHarness.Message(text, changeSeq: 2,
            referenceInfo: new { inReplyToChoice = new { choiceId, optionId = option.GetProperty("optionId").GetString() } }));
        return choiceId;
    }

    [Fact]
    public async Task ChoiceBroker_TheAnswerMessageCompletesTheAsk()
    {
        var agent = new ChoiceAgent();
        await using var h = await AgentHarness.StartAsync(agent);
        h.Reply(FrameTypes.SendMessage, """{"messageId":"m1","seq":1}""");
        // The ask stays pending inside the first delivery's handler while the answer arrives later
        // as a second delivery.
        var ask = h.InAgent(c => agent.Broker.AskAsync(c, "c", "Which?", new[] { ("Red", "r"), ("Blue", "b") }, "p1"));
        var sent = await SentMessage(h);
        Assert.Equal("""[{"id":"p1","offset":null,"length":null}]""", sent.GetProperty("recipients").GetRawText());
        var contents = sent.GetProperty("contents");
        Assert.Equal("Which?", contents[0].GetProperty("data").GetString());
        var extra = contents[1].GetProperty("extra");
        Assert.Equal(("choice", "single"), (contents[1].GetProperty("type").GetString(), extra.GetProperty("selectMode").GetString()));
        // Option ids follow position from opt-0, so Blue, the second option, is opt-1; the tuple's
        // first item is the name and its second the content.
        Assert.Equal("""{"optionId":"opt-1","name":"Blue","content":"b"}""", extra.GetProperty("options")[1].GetRawText());

        var choiceId = await AnswerChoice(h, sent, "b");
        // The answer resolves the ask with the choice id, the option id and the content.
        Assert.Equal(new ChosenOption(choiceId, "opt-1", "b"), await ask);
    }

    [Fact]
    public async Task PickSourceContext_ReturnsTheChosenRow_OrNullWithoutAsking()
    {
        var agent = new ChoiceAgent();
        await using var h = await AgentHarness.StartAsync(agent);
        h.Reply(FrameTypes.SendMessage, """{"messageId":"m1","seq":1}""");
        h.Reply(FrameTypes.ListMyContexts, """{"contexts":[{"contextId":"c1","title":"One"},{"contextId":"c2","title":"Two"}]}""");
        var pick = h.InAgent(c => CrossContext.PickSourceContextAsync(c, agent.Broker, "c"));
        // Each option's content is the context id, so answering "c2" picks the row titled "Two".
        await AnswerChoice(h, await SentMessage(h), "c2");
        Assert.Equal(new ContextRow("c2", "Two"), await pick);

        h.Reply(FrameTypes.ListMyContexts, """{"contexts":[]}""");
        // With no contexts, the pick returns null without sending a question.
        Assert.Null(await h.InAgent(c => CrossContext.PickSourceContextAsync(c, agent.Broker, "c")));
        // Only the first pick's question was sent in the whole test.
        Assert.Single(h.Harbor.Calls, f => f.Type == FrameTypes.SendMessage);
    }

    [Fact]
    public async Task FileHandler_ProcessesLeavesAndAcks_ARepeatIsOnlyAcked()
    {
        var processed = new ConcurrentQueue<(string, FileRef, string)>();
        var agent = new FileHandlerAgent(new object[] { "text/plain" }, (c, ctx, f, messageRef, ct) =>
        {
            processed.Enqueue((ctx, f, messageRef));
            return Task.CompletedTask;
        });
        await using var h = await AgentHarness.StartAsync(agent,
            new Manifest { Id = "files", DisplayName = "Files", ProvidedTools = agent.ManifestTools().ToList() });
        h.Reply(FrameTypes.LeaveContext, Ok);
        h.Reply(FrameTypes.AckDelivery, Ok);
        // The file reference sits under aside.payload; changeSeq 5 makes the message ref msg-5.
        var delivery = AgentHarness.Message("", "c", 5, new { aside = new { payload = new { fileRef = new { contextFileId = "f1", name = "a.txt", mimeType = "text/plain" } } } });

        Assert.Equal(Ok, (await h.Harbor.SendAsync(FrameTypes.DeliverMessage, delivery)).GetRawText());
        // The delegate receives the context, the parsed file reference and the message ref.
        Assert.Equal(("c", new FileRef("f1", "a.txt", "text/plain"), "msg-5"), Assert.Single(processed));
        // After processing, the agent leaves the context and then acks the delivery's changeSeq.
        Assert.Equal("""{"contextId":"c","reason":"file handled"}""", await h.SentAsync(FrameTypes.LeaveContext));
        Assert.Equal("""{"contextId":"c","changeSeq":5}""", await h.SentAsync(FrameTypes.AckDelivery));

        // The same delivery again is acked but not processed a second time, and the context is not
        // left again.
        Assert.Equal(Ok, (await h.Harbor.SendAsync(FrameTypes.DeliverMessage, delivery)).GetRawText());
        Assert.Equal("""{"contextId":"c","changeSeq":5}""", await h.SentAsync(FrameTypes.AckDelivery));
        Assert.Single(processed);
        Assert.Single(h.Harbor.Calls, f => f.Type == FrameTypes.LeaveContext);
        Assert.Equal("summarize", h.Harbor.Manifest.GetProperty("providedTools")[0].GetProperty("toolName").GetString());
        // The agent was built without a summarizer, so the summarize tool is listed in the
        // manifest but answers tool_not_implemented.
        Assert.Equal("""{"error":"tool_not_implemented"}""", (await h.Harbor.SendAsync(FrameTypes.InvokeProvidedTool,
            new { toolName = "summarize", args = new { name = "a.txt" }, invokerInfo = new { }, callId = "k1" })).GetRawText());
    }

    [Fact]
    public async Task FileHandler_AFailedProcessIsNeitherLeftNorAcked_TheRedeliveryIsProcessed()
    {
        var calls = 0;
        var agent = new FileHandlerAgent(new object[] { "text/plain" }, (_, _, _, _, _) =>
            Interlocked.Increment(ref calls) == 1 ? throw new IOException("disk full") : Task.CompletedTask);
        await using var h = await AgentHarness.StartAsync(agent);
        h.Reply(FrameTypes.LeaveContext, Ok);
        h.Reply(FrameTypes.AckDelivery, Ok);
        // Here the file reference sits directly under referenceInfo and has no mimeType, yet the
        // calls count shows it still reaches the delegate.
        var delivery = AgentHarness.Message("", "c", 5, new { fileRef = new { contextFileId = "f1", name = "a.txt" } });

        // A throwing process yields internal_error, and the agent neither leaves nor acks, so
        // Harbor can deliver again.
        Assert.Equal("""{"reason":"internal_error"}""", (await h.Harbor.SendAsync(FrameTypes.DeliverMessage, delivery)).GetRawText());
        Assert.DoesNotContain(h.Harbor.Calls, f => f.Type is FrameTypes.LeaveContext or FrameTypes.AckDelivery);

        Assert.Equal(Ok, (await h.Harbor.SendAsync(FrameTypes.DeliverMessage, delivery)).GetRawText());
        // The redelivery is processed again, and this time it succeeds.
        Assert.Equal(2, calls);
        Assert.Equal("""{"contextId":"c","changeSeq":5}""", await h.SentAsync(FrameTypes.AckDelivery));
    }

    [Fact]
    public async Task FileHandler_SummarizeTool()
    {
        // An empty mime list and a summarizer that echoes its inputs, so the reply shows how the
        // tool's arguments were mapped to the file reference, focus and token cap.
        var agent = new FileHandlerAgent(Array.Empty<object>(), (_, _, _, _, _) => Task.CompletedTask,
            (f, focus, cap, ct) => Task.FromResult(new FileSummary($"{f.ContextFileId}/{f.Name}:{focus}:{cap}", "v2")));
        await using var h = await AgentHarness.StartAsync(agent);
        var answer = await h.Harbor.SendAsync(FrameTypes.InvokeProvidedTool, new
        {
            toolName = "summarize", args = new { contextFileId = "f1", name = "a.txt", focus = "intro", tokenCap = 100 },
            invokerInfo = new { }, callId = "k1",
        });
        Assert.Equal("""{"summary":"f1/a.txt:intro:100","version":"v2"}""", answer.GetRawText());
    }
}
