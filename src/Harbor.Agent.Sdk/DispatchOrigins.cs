namespace Harbor.Agent.Sdk;

/// <summary>
/// Reasons the fabric dispatched a turn to this agent. Agents inspect
/// this to differentiate "would you like X?" UX/audit — Postbox's voice
/// path gates on request_user_input invocation, but harbor-core attest-style event delivery runs
/// outside that agent's chat dispatch boundary.
/// </summary>
public static class DispatchOrigins
{
    /// <summary>User typed @particpantId — explicit routing decision to this agent.</summary>
    public const string UserMention = "user-mention";

    /// <summary>
    /// UserChoice is hyphenated like UserMention, while Llm is one word; the strings must match
    /// exactly.
    /// </summary>
    public const string UserChoice = "user-choice";
    public const string Llm = "llm";
}
