namespace Harbor.Agent.Sdk;

/// <summary>Accepted <c>tools.vault.secret-mode</c> values (not exported by harbor.sdk.types).</summary>
public static class SecretModes
{
    /// <summary>
    /// These are the only accepted tools.vault.secret-mode strings.
    /// </summary>
    public const string Supported = "supported";
    public const string Unsupported = "unsupported";
}
