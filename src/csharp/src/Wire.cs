using System.Text.Json;
using System.Text.Encodings.Web;

namespace Harbor.Agent.Sdk;

/// <summary>
/// Relaxed escaping also leaves HTML-sensitive characters such as &lt; and &amp; unescaped.
/// </summary>
public static class Wire
{
    /// <summary>Shared serializer options (camelCase, non-ASCII not escaped).</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
