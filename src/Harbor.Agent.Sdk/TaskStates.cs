namespace Harbor.Agent.Sdk;

/// <summary>Allowed values on Harbor.<c>state</c> per the Harbor schema.</summary>
public static class TaskStates
{
    public const string Progress = "progress";
    public const string Completed = "completed";
    public const string Failed = "failed";
    /// <summary>
    /// This is the only state spelled with a hyphen on the wire.
    /// </summary>
    public const string NeedsInput = "needs-input";
}
