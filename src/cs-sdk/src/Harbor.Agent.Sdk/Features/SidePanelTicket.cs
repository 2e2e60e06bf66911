using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>
/// The user scope the platform hands to agent-served side-panel routes:
/// which user is looking, in which context, and when it was issued.
/// </summary>
public sealed record PanelTicket(string UserId, string ContextId, long IssuedAt);
