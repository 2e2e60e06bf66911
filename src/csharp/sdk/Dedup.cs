namespace Harbor.Agent.Sdk;

/// <summary>
/// <see cref="FileHandlerAgent"/>'s delivery de-duplication: a delivery is processed once per context and
/// change sequence (again only after a failed try); a repeated or older one is only acked.
/// </summary>
internal sealed class Dedup
{
    private readonly Dictionary<string, long> _highest = new();

    /// <summary>True the first time; false for a <paramref name="changeSeq"/> at or below the highest begun
    /// for <paramref name="contextId"/>.</summary>
    public bool Begin(string contextId, long changeSeq)
    {
        lock (_highest)
        {
            if (_highest.TryGetValue(contextId, out var highest) && changeSeq <= highest) return false;
            _highest[contextId] = changeSeq;
            return true;
        }
    }

    /// <summary>Lets a delivery whose processing failed be processed again when Harbor redelivers it.</summary>
    public void Release(string contextId, long changeSeq)
    {
        lock (_highest)
            if (_highest.TryGetValue(contextId, out var highest) && highest == changeSeq) _highest[contextId] = changeSeq - 1;
    }

    /// <summary>Acks the processed delivery to Harbor.</summary>
    public Task AckProcessedAsync(AgentClient client, string contextId, long changeSeq, CancellationToken ct) =>
        client.AckDeliveryAsync(contextId, changeSeq, ct);
}
