namespace Harbor.Agent.Sdk;

/// <summary>
/// The closed set of <c>decision</c> values in an
/// <see cref="FrameTypes.DeliverUserIdentityDecision"/> frame. Agents must narrow on
/// <see cref="Granted"/>/<see cref="Denied"/> to treat the uid as
/// signer-confirmed.
/// </summary>
public static class IdentityDecisions
{
    /// <summary>
    /// Only Granted and Denied confirm the uid. Cancelled, Expired and Unavailable do not.
    /// </summary>
    public const string Granted = "granted";
    public const string Denied = "denied";
    public const string Cancelled = "cancelled";
    public const string Expired = "expired";
    public const string Unavailable = "unavailable";
}
