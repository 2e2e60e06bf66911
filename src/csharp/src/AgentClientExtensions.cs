/*
 * Convenience wrappers over AgentClient: send the contents and recipients built by a
 * MessageBuilder, post or clear a status block, and resolve a single name reference through the
 * batch name lookup.
 */
namespace Harbor.Agent.Sdk;

public static class AgentClientExtensions
{
    public static Task<SendResult> SendBuiltAsync(
        this AgentClient c, string contextId, MessageBuilder b, string actAs = "self", CancellationToken ct = default)
    { var m = b.Build(); return c.SendMessageAsync(contextId, m.Contents, m.Recipients, actAs, ct); }

    public static Task<SendResult> SetStatusAsync(
        this AgentClient c, string contextId, string text, string detail = "", CancellationToken ct = default) =>
        c.SendMessageAsync(contextId, new[] { Blocks.Status(text, detail) }, ct: ct);

    public static Task<SendResult> ClearStatusAsync(this AgentClient c, string contextId, CancellationToken ct = default) =>
        c.SendMessageAsync(contextId, new[] { Blocks.ClearStatus() }, ct: ct);

    public static async Task<string> ResolveNameAsync(
        this AgentClient c, string contextId, string kind, string id, CancellationToken ct = default)
    {
        var r = await c.ResolveNamesAsync(contextId, new[] { new NameRef(kind, id) }, ct: ct);
        // An empty result, a null first entry or a null display name all yield an empty string
        // rather than null.
        return r.Count > 0 ? r[0]?.DisplayName ?? "" : "";
    }
}
