namespace Harbor.Agent.Sdk;

/// <summary>
/// Wire-level constants for the Harbor control plane (server.harbor.v1, version 2).
/// Identifies each Harbor instance across registrations even when multiple Harbors mount the same workspace via JuiceFS.
/// </summary>
public static class HarborProtocol
{
    /// <summary>
    /// HTTP header carrying the Harbor's stable per-instance id.
    /// Set on every outbound control-plane request:
    /// register, PUT /presence/{participantId}, GET /capabilities, and the WebSocket upgrade.
    /// </summary>
    public const string HarborInstanceHeader = "X-Harbor-Instance-Id";
}
