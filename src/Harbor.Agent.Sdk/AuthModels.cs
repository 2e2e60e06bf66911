/*
 * Immutable record pairing a success flag with an optional key, instance address and expiry text.
 */
namespace Harbor.Agent.Sdk;

public sealed record KeyIssue(bool Ok, string? Key, string? InstanceAddr, string? ExpiresAt);
