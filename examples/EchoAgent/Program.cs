// The example agent: echoes each delivered message back into its context and provides a
// `reverse` tool. Usage: dotnet run --project examples/EchoAgent -- [port] [token]
using Harbor.Agent.Sdk;

var port = args.Length > 0 ? int.Parse(args[0]) : 7501;
var token = args.Length > 1 ? args[1] : "";

var router = new EchoRouter();
var manifest = new Manifest
{
    Id = "echo",
    DisplayName = "Echo",
    Description = "Echoes messages back and reverses text.",
    Capabilities = { HarborCapabilities.Chat },
    ProvidedTools = router.ManifestTools().ToList(),
};

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

var agent = new HarborAgent(new HarborAgentOptions
{
    Manifest = manifest,
    Handler = router,
    Host = "localhost",
    Port = port,
    Token = token,
    Logf = line => Console.WriteLine($"[echo] {line}"),
});
await agent.RunAsync(stop.Token);

/// <summary>Answers messages with "echo: text" and serves the reverse tool.</summary>
sealed class EchoRouter : ToolpackRouter
{
    public EchoRouter() =>
        Register(new ProvidedTool { ToolName = "reverse", DescriptionForLlm = "Returns the text argument reversed." },
            t => Task.FromResult<object?>(new { result = new string(t.Args.GetProperty("text").GetString()!.Reverse().ToArray()) }));

    public override async Task OnDeliverMessageAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct) =>
        await new AgentClient(conn).SendTextAsync(m.ContextId, "echo: " + m.Text, ct: ct);
}
