namespace Harbor.Agent.Sdk;

/// <summary>
/// Minimal control surface for wiring the Harbor's instance id into an <see cref="HarborClient"/>
/// (approvals-only, no Projects/Tasks). Full <see cref="HarborContext"/> implements it.
/// </summary>
public interface IHarborForgetter
{
    /// <summary>
    /// harborInstanceId is the per-instance id sent in X-Harbor-Instance-Id.
    /// </summary>
    Task ForgetHarborAsync(string harborInstanceId, CancellationToken ct = default);
}
