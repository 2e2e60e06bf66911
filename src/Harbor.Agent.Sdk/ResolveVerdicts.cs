namespace Harbor.Agent.Sdk;

/// <summary>
/// v2 verdict values a project resolver returns from its reply.
///
/// <para>The resolver quantifier returns one of these for a single
/// claimed project kind; auto-inject treats registrations as a join-
/// semilattice over verdicts (<see cref="Existing"/> &gt;
/// <see cref="New"/> &gt; <see cref="Error"/> &gt;
/// <see cref="Unsupported"/>).</para>
/// </summary>
public static class ResolveVerdicts
{
    /// <summary>
    /// Listed strongest first in join order. Existing joined with anything yields Existing, and New
    /// joined with Error yields New.
    /// </summary>
    public const string Existing = "existing";
    public const string New = "new";
    public const string Error = "error";
    public const string Unsupported = "unsupported";
}
