using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>
/// One agent-side side-panel declaration. <see cref="Path"/> is the
/// agent route for the panel. <see cref="Title"/> is the UI label.
/// </summary>
public sealed class SidePanel
{
    public string Title { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>
    /// Icon is left out of the JSON when null, while Title and Path are always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Icon { get; set; }
}
