using System.Text.Json;

namespace Harbor.Agent.Sdk;

public sealed class HarborAgentException : Exception
{
    public string Code { get; }
    public string? RequestId { get; }
    public bool? Retryable { get; }
    public double? TaskTimeoutSec { get; }
    public IReadOnlyList<string>? AvailableModels { get; }
    public string? ErrorMessage { get; }
    public int? UpstreamStatus { get; }
    public JsonElement? UpstreamError { get; }
    public JsonElement? ModerationDetails { get; }
    public bool IsModerationRefusal => ModelErrorCodes.IsModerationRefusalCode(Code);
    public string? ModelRef { get; }
    public string? ServedModelRef { get; }
    public string? RefusedBy { get; }
    public string? UpstreamCode { get; }
}
