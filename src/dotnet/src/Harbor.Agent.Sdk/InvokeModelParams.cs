/*
 * Holds the options for one model invocation and turns them into a key-value payload for
 * serialization, with the stream flag supplied by the caller rather than stored on the object.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

public sealed class InvokeModelParams
{
    public required string ModelRef { get; init; }
    public required IEnumerable<object> Messages { get; init; }
    public required int EstimatedOutputTokens { get; init; }
    public string? ContextId { get; init; }
    public string? System { get; init; }
    public int MaxTokens { get; init; }
    public string? Queue { get; init; }
    public string? OverflowTo { get; init; }
    public string? ThinkingLevel { get; init; }
    public string? LocalThinkingLevel { get; init; }
    /// <summary>
    /// Defaults to true, so the payload carries this flag only when a caller switches it off.
    /// </summary>
    public bool AllowTransparentLocalFallback { get; init; } = true;
    public IEnumerable<ToolSpec>? Tools { get; init; }
    public bool KeepEvidence { get; init; }
    public bool ExpectJson { get; init; }

    internal object ToPayload(bool stream)
    {
        var tools = Tools?.Select(t => new { name=t.Name, description=t.Description, parameters=t.Parameters }).ToArray();
        // These keys are always present, even when null or zero; a MaxTokens of 0 is sent as 0.
        var payload = new Dictionary<string, object?>{{"modelRef",ModelRef},{"messages",Messages},{"estimatedOutputTokens",EstimatedOutputTokens},{"contextId",ContextId},{"system",System},{"maxTokens",MaxTokens},{"overflowTo",OverflowTo},{"thinkingLevel",ThinkingLevel},{"stream",stream}};
        // Blank or whitespace values are left out entirely rather than sent as null.
        if(!String.IsNullOrWhiteSpace(Queue))payload["queue"]=Queue;
        if(!String.IsNullOrWhiteSpace(LocalThinkingLevel))payload["localThinkingLevel"]=LocalThinkingLevel;
        // A null or empty Tools sequence leaves the tools key out of the payload.
        if(tools is {Length:>0})payload["tools"]=tools;
        if(!AllowTransparentLocalFallback)payload["allowTransparentLocalFallback"]=false;
        if(KeepEvidence)payload["keepEvidence"]=true;
        if(ExpectJson)payload["expectJson"]=true;
        return payload;
    }
}
