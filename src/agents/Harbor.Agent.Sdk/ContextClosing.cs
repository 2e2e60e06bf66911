namespace Harbor.Agent.Sdk;

/// <summary>Broadcast-only — context-closure cleanup. No reply supported; clean up project/cluster.</summary>
public sealed record ContextClosing(string ContextId, int GraceSec, string Reason);
