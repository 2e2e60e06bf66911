/*
 * Exception carrying a wire error code plus optional details: a retry hint, the task timeout, the
 * request id, the available models, the upstream status, error and code, moderation details, and
 * the requested and served model refs. Every value is stored as given, and the code also becomes
 * the exception message.
 */
using System.Text.Json;

namespace Harbor.Agent.Sdk;

public sealed class HarborAgentException : Exception
{
    public HarborAgentException(string code, bool? retryable = null, double? taskTimeoutSec = null, string? requestId = null,
        IReadOnlyList<string>? availableModels = null, string? errorMessage = null, int? upstreamStatus = null,
        JsonElement? upstreamError = null, JsonElement? moderationDetails = null, string? modelRef = null,
        string? servedModelRef = null, string? refusedBy = null, string? upstreamCode = null) : base(code)
    {
        Code = code; Retryable = retryable; TaskTimeoutSec = taskTimeoutSec; RequestId = requestId;
        AvailableModels = availableModels; ErrorMessage = errorMessage; UpstreamStatus = upstreamStatus;
        UpstreamError = upstreamError; ModerationDetails = moderationDetails; ModelRef = modelRef;
        ServedModelRef = servedModelRef; RefusedBy = refusedBy; UpstreamCode = upstreamCode;
    }

    public string Code { get; }
    public string? RequestId { get; }
    public bool? Retryable { get; }
    public double? TaskTimeoutSec { get; }
    public IReadOnlyList<string>? AvailableModels { get; }
    public string? ErrorMessage { get; }
    public int? UpstreamStatus { get; }
    public JsonElement? UpstreamError { get; }
    public JsonElement? ModerationDetails { get; }
    /// <summary>
    /// Accepts the code bare or with an "error:" prefix, and is true only for content_filtered and
    /// image_moderation_blocked.
    /// </summary>
    public bool IsModerationRefusal => ModelErrorCodes.IsModerationRefusalCode(Code);
    public string? ModelRef { get; }
    public string? ServedModelRef { get; }
    public string? RefusedBy { get; }
    public string? UpstreamCode { get; }
}
