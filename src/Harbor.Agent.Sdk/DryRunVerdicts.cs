namespace Harbor.Agent.Sdk;

/// <summary>
/// Verdict values an agent returns when asked whether it could handle a request.
/// </summary>
public static class DryRunVerdicts
{
    /// <summary>
    /// Cannot and Unsupported are distinct wire values.
    /// </summary>
    public const string Can = "can";
    public const string Cannot = "cannot";
    public const string Unsupported = "unsupported";
}
