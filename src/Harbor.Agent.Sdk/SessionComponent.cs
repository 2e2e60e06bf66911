namespace Harbor.Agent.Sdk;

/// <summary>
/// Which long-lived component a session.start/stop event refers to.
/// </summary>
/// <remarks>
/// Mirrors the Python sdk's <c>SessionComponent</c> literals. v1's
/// component set is closed at these three. <c>Pg</c> starts lazily on
/// first <c>pg.run</c> — the SDK exposes no explicit start
/// helper, so it never fires a session.start event.
/// </remarks>
public static class SessionComponent
{
    public const string Python = "python";
    public const string Pg = "pg";
    /// <summary>
    /// The wire value is juicefs-bytes, not the identifier's name, so match the string.
    /// </summary>
    public const string JuiceFs = "juicefs-bytes";
}
