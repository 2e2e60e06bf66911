// Stand-in for the Harbor server: not Harbor itself. Command line:
//   dotnet run --project stubs/HarborStandIn -- <agent-ws-url> <script.json> [--token T] [--files DIR]
// The script is {"replies": {verb: payload, ...}, "frames": [{"type": ..., "payload": ...}, ...]}.
using System.Text.Json;
using Harbor.Agent.Sdk;
using Harbor.StandIn;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: HarborStandIn <agent-ws-url> <script.json> [--token T] [--files DIR]");
    return 2;
}
string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var script = JsonDocument.Parse(File.ReadAllText(args[1])).RootElement;
HarborStandIn harbor;
try
{
    harbor = await HarborStandIn.ConnectAsync(new Uri(args[0]), Option("--token"), Option("--files"), log: Console.WriteLine);
}
catch (Exception e)
{
    Console.Error.WriteLine($"cannot connect to {args[0]}: {e.Message}");
    return 1;
}
await using (harbor)
{
    Console.WriteLine($"hello manifest: {harbor.Manifest.GetRawText()}");
    if (script.TryGetProperty("replies", out var replies))
        foreach (var reply in replies.EnumerateObject()) harbor.SetReply(reply.Name, reply.Value);
    foreach (var frame in script.GetProperty("frames").EnumerateArray())
    {
        var type = frame.GetProperty("type").GetString()!;
        var payload = frame.GetProperty("payload");
        if (FrameTypes.IsOneWay(type))
        {
            await harbor.SendOneWayAsync(type, payload);
            Console.WriteLine($"sent {type} {JsonSerializer.Serialize(payload)} (one-way)");
            continue;
        }
        var answer = await harbor.SendAsync(type, payload);
        Console.WriteLine($"sent {type} {JsonSerializer.Serialize(payload)} -> {JsonSerializer.Serialize(answer)}");
    }
}
return 0;
