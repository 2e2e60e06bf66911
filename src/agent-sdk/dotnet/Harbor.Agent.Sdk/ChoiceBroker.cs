/*
 * Asks the user a choice question and waits for the answer. AskAsync sends a message with a choice
 * block under a fresh id and parks a TaskCompletionSource under that id in _waiters. TryHandle is
 * fed delivered messages: it reads inReplyToChoice from the reference info, finds the waiter by
 * choiceId and completes it. _waiters is the only state the two paths share, and AskAsync removes
 * its entry however the wait ends.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>向用户弹出选择题并把回答还原成 ChosenOption。每道题一个 wait 槽，回答到达时交给对应的 waiter。</summary>
public sealed class ChoiceBroker
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ChosenOption>> _waiters = new();

    /// <summary>用 choice 块把一条带选择题的消息发进对话，等用户选中一项并返回。
    /// <paramref name="recipientId"/> 可选=该题投送的目标成员；省略→不指定接收人。</summary>
    public async Task<ChosenOption> AskAsync(AgentClient client, string contextId, string prompt,
        IReadOnlyList<(string Name, string Content)> options, string? recipientId = null,
        CancellationToken ct = default, string selectMode = "single", bool reentrant = false)
    {
        // The same id goes out in extra and keys _waiters, so the answer must echo it back.
        var choiceId = Guid.NewGuid().ToString("n");
        // Option ids are positional: three options become opt-0, opt-1 and opt-2.
        var optList = options.Select((o, i) => new Dictionary<string, object?>
        {
            ["optionId"] = $"opt-{i}",
            ["name"] = o.Name,
            ["content"] = o.Content,
        }).ToList();

        var extra = new Dictionary<string, object?>
        {
            ["choiceId"] = choiceId,
            ["selectMode"] = string.IsNullOrWhiteSpace(selectMode)
                ? "single"
                : selectMode,
            ["options"] = optList,
        };
        if (reentrant)
        {
            extra["reentrant"] = true;
        }

        object? choiceBlock = new Dictionary<string, object?>
        {
            ["type"] = "choice",
            ["data"] = "",
            ["extra"] = extra,
        };
        var parts = !string.IsNullOrEmpty(prompt)
            ? new List<object?> { Blocks.Text(prompt), choiceBlock }
            : new List<object?> { choiceBlock };

        var tcs = new TaskCompletionSource<ChosenOption>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so an answer that arrives straight after the send still finds
        // its waiter.
        _waiters[choiceId] = tcs;
        try
        {
            var mention = recipientId is null
                ? null
                : new[] { new Recipient(recipientId) };
            await client.SendMessageAsync(contextId, parts, recipients: mention, ct: ct);
            using var reg = ct.Register(() => tcs.TrySetCanceled());
            return await tcs.Task;
        }
        finally
        {
            // Runs on an answer, on cancellation or on a failed send; after that, replies to this
            // id make TryHandle return false.
            _waiters.TryRemove(choiceId, out _);
        }
    }

    /// <summary>由 Agent 的 deliver 回调调用；选择题回答命中本 broker 则返回 true。</summary>
    public bool TryHandle(DeliverMessage m)
    {
        // 从原始 JSON 读取 inReplyToChoice。
        if (m.ReferenceInfo is not { ValueKind: JsonValueKind.Object } r ||
            !r.TryGetProperty("inReplyToChoice", out var c) || c.ValueKind != JsonValueKind.Object)
            return false;
        var choiceId = c.TryGetProperty("choiceId", out var e) ? e.GetString() ?? "" : "";
        if (choiceId.Length == 0 || !_waiters.TryGetValue(choiceId, out var tcs)) return false;
        // A missing optionId becomes an empty string instead of rejecting the reply.
        var optionId = c.TryGetProperty("optionId", out var o) ? o.GetString() ?? "" : "";
        tcs.TrySetResult(new ChosenOption(choiceId, optionId, m.Text));
        return true;
    }
}
