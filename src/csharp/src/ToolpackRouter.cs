/*
 * Agent handler that dispatches provided-tool invocations by tool name to registered delegates and
 * keeps the matching tool definitions for the manifest.
 */
using System.Collections.Concurrent;

namespace Harbor.Agent.Sdk;

/// <summary>Routes provided-tool invocations to per-tool handlers and collects their manifest definitions.</summary>
public class ToolpackRouter : AgentHandlerBase
{
    private readonly ConcurrentDictionary<string, Func<InvokeProvidedToolRequest, Task<object?>>> _tools = new();
    private readonly List<ProvidedTool> _defs = new();

    public void Register(ProvidedTool def, Func<InvokeProvidedToolRequest, Task<object?>> handler)
    {
        _tools[def.ToolName] = handler;
        // Registering the same tool name again replaces both the handler and the definition, and
        // the definition keeps its original position.
        lock (_defs)
        {
            var i = _defs.FindIndex(d => d.ToolName == def.ToolName);
            if (i < 0) _defs.Add(def); else _defs[i] = def;
        }
    }

    public IReadOnlyList<ProvidedTool> ManifestTools() { lock (_defs) return _defs.ToList(); }

    /// <summary>
    /// An unknown tool name resolves to an error object with tool_not_found instead of throwing.
    /// </summary>
    public override Task<object?> OnInvokeProvidedToolAsync(AgentConnection conn, InvokeProvidedToolRequest t, CancellationToken ct) =>
        _tools.TryGetValue(t.ToolName, out var h) ? h(t) : Task.FromResult<object?>(new { error = "tool_not_found" });
}
