namespace Harbor.Agent.Sdk;

/// <summary>
/// Liveness of one binary stream: the time of its last beat (<see cref="Environment.TickCount64"/>)
/// and whether work is in flight. Idle timeouts ride the last beat and hold while work is in flight.
/// </summary>
internal sealed class StreamActivity(string name)
{
    private long _lastBeat = Environment.TickCount64;
    private int _inFlight;

    public string Name { get; } = name;

    public void Touch() => Interlocked.Exchange(ref _lastBeat, Environment.TickCount64);

    public void Enter()
    {
        Interlocked.Increment(ref _inFlight);
        Touch();
    }

    public void Exit()
    {
        Interlocked.Decrement(ref _inFlight);
        Touch();
    }

    /// <summary>The last beat and whether work is in flight.</summary>
    public (long Beats, bool Entered) Snapshot() => (Interlocked.Read(ref _lastBeat), Volatile.Read(ref _inFlight) > 0);
}
