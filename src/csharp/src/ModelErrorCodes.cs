using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>Stable Wire model error code constants.</summary>
public static class ModelErrorCodes
{
    public const string ContentFiltered = "content_filtered";
    public const string ImageModerationBlocked = "image_moderation_blocked";
    public const string RefusedByProvider = "provider";

    /// <summary>True when <paramref name="error"/> is a <see cref="HarborAgentException"/> with a moderation-refusal code.</summary>
    public static bool IsModerationRefusal(Exception? error) =>
        error is HarborAgentException he && he.IsModerationRefusal;

    public static bool IsModerationRefusalCode(string? code)
    {
        // Null or empty is never a refusal.
        if (string.IsNullOrEmpty(code)) return false;
        // Strips one leading "error:", so "error:content_filtered" also matches. Comparisons are
        // ordinal and case-sensitive.
        var bare = code.StartsWith("error:", StringComparison.Ordinal) ? code["error:".Length..] : code;
        return bare == ContentFiltered || bare == ImageModerationBlocked;
    }
}
