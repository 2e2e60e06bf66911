/*
 * Lists the agent's contexts and asks a single-choice question with each title as the option name
 * and each context id as its content. It returns the row whose ContextId equals the answer's
 * Content, and returns null without asking when the list is empty.
 */
namespace Harbor.Agent.Sdk;

/// <summary>跨上下文「选源对话」：在把某个上下文作为源传给其他工具前，让用户选定源对话。</summary>
public static class CrossContext
{
    /// <summary>列出当前 Agent 实例参与的全部上下文 → 弹选择题（单选，标题=Title）→ 返回所选上下文；
    /// 无上下文返回 null（不弹空选择题）。</summary>
    public static async Task<ContextRow?> PickSourceContextAsync(AgentClient client, ChoiceBroker broker, string contextId,
        string? withUserId = null, string prompt = "选择源对话", string? recipientId = null, CancellationToken ct = default)
    {
        var rows = await client.ListMyContextsAsync(withUserId, ct);
        if (rows.Count == 0) return null;
        var opts = rows.Select(r => (r.Title, r.ContextId)).ToList();
        var chosen = await broker.AskAsync(client, contextId, prompt, opts, recipientId, ct);
        return rows.FirstOrDefault(r => r.ContextId == chosen.Content);
    }
}
