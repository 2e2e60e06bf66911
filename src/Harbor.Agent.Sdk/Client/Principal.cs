namespace Harbor.Agent.Sdk;

/// <summary>The principal a delivered message originates from ({kind, id}).</summary>
public sealed record Principal(string Kind, string Id);
