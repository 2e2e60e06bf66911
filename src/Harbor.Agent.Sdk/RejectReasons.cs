namespace Harbor.Agent.Sdk;

/// <summary>
/// Closed enum of reject reasons the Harbor accepts on a Task
/// (see README.md) and runtime uses on Request.<c>reject_code</c>.
/// </summary>
public static class RejectReasons
{
    public const string NotMine = "not-mine";
    public const string MissingInput = "missing-input";
    public const string Unavailable = "unavailable";
    public const string PreconditionFailed = "precondition-failed";
    public const string Unknown = "unknown";

    /// <summary>
    /// Kept apart from the five codes above but sent the same way, as a hyphenated string.
    /// </summary>
    public const string InstanceLimit = "instance-limit";
}
