using System.Collections.Concurrent;
using System.Text.Json;
using Harbor.StandIn;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>A real <see cref="HarborAgent"/> on a free localhost port with the Harbor stand-in connected to it.</summary>
internal sealed class AgentHarness : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private Task _run = Task.CompletedTask;

    public HarborStandIn Harbor { get; private set; } = null!;
    public IAgentHandler Handler { get; private set; } = null!;
    public Uri Url { get; private set; } = null!;

    /// <summary>Starts the agent with <paramref name="handler"/>; connects the stand-in unless <paramref name="connect"/> is false.</summary>
    public static async Task<AgentHarness> StartAsync(IAgentHandler? handler = null, Manifest? manifest = null,
        string token = "", bool connect = true)
    {
        // InAgent casts Handler to WorkAgent, so it only works with this default or another
        // WorkAgent.
        var h = new AgentHarness { Handler = handler ?? new WorkAgent() };
        var port = HarborStandIn.FreePort();
        // RunAsync is not awaited. The task is kept so DisposeAsync can wait for it after
        // cancelling.
        h._run = new HarborAgent(new HarborAgentOptions
        {
            Manifest = manifest ?? new Manifest { Id = "test", DisplayName = "Test" },
            Handler = h.Handler, Host = "localhost", Port = port, Token = token,
        }).RunAsync(h._stop.Token);
        h.Url = new Uri($"ws://localhost:{port}/agent");
        // With connect false, Harbor stays null, which DisposeAsync checks for.
        if (connect) h.Harbor = await HarborStandIn.ConnectAsync(h.Url, token);
        return h;
    }

    /// <summary>A DeliverMessage payload as Harbor sends it.</summary>
    public static Dictionary<string, object?> Message(string text, string contextId = "ctx-1", long changeSeq = 1,
        object? referenceInfo = null) => new()
    {
        ["messageRef"] = "msg-" + changeSeq, ["contextId"] = contextId, ["contextLlmEnabled"] = true,
        ["routingMode"] = "direct", ["originatingPrincipal"] = new { kind = "user", id = "u-1" },
        ["text"] = text, ["changeSeq"] = changeSeq, ["referenceInfo"] = referenceInfo,
    };

    /// <summary>Runs <paramref name="work"/> inside the agent while it handles a delivered message
    /// (the handler is a <see cref="WorkAgent"/>); the stand-in answers the calls it makes.</summary>
    public Task<T> InAgent<T>(Func<AgentClient, Task<T>> work)
    {
        // Keeps SetResult from resuming the test inline inside the handler's delivery.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        ((WorkAgent)Handler).Work.Enqueue(async client =>
        {
            // Failures go into the task the test awaits, not into the handler.
            try { done.SetResult(await work(client)); }
            catch (Exception e) { done.SetException(e); }
        });
        // The delivery's own answer is not awaited, because the result comes through done.
        _ = Harbor.SendAsync(FrameTypes.DeliverMessage, Message("work"));
        return done.Task;
    }

    /// <summary>Sets the stand-in's reply for <paramref name="verb"/> from JSON text.</summary>
    public void Reply(string verb, string json) => Harbor.SetReply(verb, JsonDocument.Parse(json).RootElement.Clone());

    /// <summary>The payload of the agent's next call of <paramref name="verb"/>, as JSON text.</summary>
    public async Task<string> SentAsync(string verb) => (await Harbor.NextCallAsync(verb)).Payload!.Value.GetRawText();

    public async ValueTask DisposeAsync()
    {
        if (Harbor is not null) await Harbor.DisposeAsync();
        // Cancelling stops RunAsync, and awaiting it lets the agent finish before the test ends.
        _stop.Cancel();
        await _run;
    }
}

/// <summary>A router whose delivered messages run the work queued by <see cref="AgentHarness.InAgent{T}"/>.</summary>
internal class WorkAgent : ToolpackRouter
{
    /// <summary>
    /// First in, first out: each delivered message takes one item.
    /// </summary>
    public readonly ConcurrentQueue<Func<AgentClient, Task>> Work = new();

    /// <summary>
    /// A delivery with nothing queued does nothing.
    /// </summary>
    public override Task OnDeliverMessageAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct) =>
        Work.TryDequeue(out var work) ? work(new AgentClient(conn)) : Task.CompletedTask;
}
