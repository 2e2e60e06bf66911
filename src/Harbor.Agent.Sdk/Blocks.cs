namespace Harbor.Agent.Sdk;

/// <summary>
/// llm.call.block wire helpers. Each returns the block dict the LLM will see
/// in its reply transcript alongside any reasoning + prose gestures.
///
/// Wire shapes match the Python sdk too:
/// text: {"type": "text", "data": &lt;text&gt;}
/// status: {"type": "status", "data": "", "extra": {"text": ..., "detail"?: ...}}
///
/// Status with extra.clear = true clears the agent's displayed status, same
/// wire form with extra = {"clear": true}.
/// </summary>
public static class Blocks
{
    public static Dictionary<string, object?> Text(string text) => new()
    {
        ["type"] = "text",
        ["data"] = text,
    };

    /// <summary>
    /// detail defaults to empty and is always written, so extra.detail is present on the wire even
    /// when the caller passes no detail.
    /// </summary>
    public static Dictionary<string, object?> Status(string text, string detail = "") => new()
    {
        ["type"] = "status",
        ["data"] = "", // brief field ignored by the runtime for status type
        ["extra"] = new Dictionary<string, object?>
        {
            ["text"] = text,
            ["detail"] = detail,
        },
    };

    /// <summary>
    /// Same status type as Status, but extra holds only clear = true, with no text key.
    /// </summary>
    public static Dictionary<string, object?> ClearStatus() => new()
    {
        ["type"] = "status",
        ["data"] = "",
        ["extra"] = new Dictionary<string, object?> { ["clear"] = true },
    };

    /// <summary>
    /// Private aside — a block addressed to a single caller.
    /// The fabric strips aside: [string] fields, so a [string] surface (a TUI bubble) never
    /// sees this block. [BlockValue] surfaces get it through.
    ///
    /// <para><b>Intended use:</b> an agent describes what it just produced as a structured
    /// payload and pairs <paramref name="payload"/> with a proper prose result block.
    /// Because the <c>payload</c> is <c>[BlockValue]</c>-typed, the caller's UI can render
    /// it naturally — chips, badges, follow-up buttons — in the same bubble as the prose.
    /// The "hide this" decision is made by the <em>sender</em> (who knows which schemas
    /// their callers won't understand), not by the schema author.</para>
    ///
    /// Example:
    /// <code>
    /// ctx.Partial(Blocks.Text("Here is tomorrow's plan:"));
    /// ctx.Partial(Blocks.Aside(new {
    ///     schema     = "plan/1.0",
    ///     title      = "What's on tomorrow",
    ///     items      = new[] { new { text = "Approvals" } },
    ///     followUps  = new[] { new { label = "Next day",    prompt = "@postbox next" } },
    /// }));
    /// </code>
    /// </summary>
    public static Dictionary<string, object?> Aside(object? payload, string? targetParticipantId = null)
    {
        // payload is stored even when null, so extra.payload is always present.
        var extra = new Dictionary<string, object?> { ["payload"] = payload };
        // The key is left out only for null; an empty string is still sent.
        if (targetParticipantId is not null)
        {
            extra["targetParticipantId"] = targetParticipantId;
        }

        return new Dictionary<string, object?>
        {
            ["type"] = "aside",
            ["data"] = "",
            ["extra"] = extra,
        };
    }

    /// <summary>
    /// Attach an LLM-authored description to an image block.
    /// <paramref name="block"/> is the result of any image-producing call
    /// (<c>HarborLlm.ImageFromText</c>, <c>ImageEdit</c>, or
    /// <c>ImageVariation</c>); the wire already matches the Python
    /// contract's <c>{"type": "image", "data": &lt;base64&gt;, "mimeType":
    /// &lt;mime&gt;}</c> and we just stuff
    /// <c>block.extra.description</c>. Clients paint the description
    /// alongside the bytes. No-op when <paramref name="description"/> is
    /// null/empty, in which case the original block is returned unchanged.
    /// </summary>
    public static Dictionary<string, object?> WithImageDescription(
        Dictionary<string, object?> block,
        string? description)
    {
        // A null or empty description returns the same block instance untouched.
        if (string.IsNullOrEmpty(description))
            return block;
        // An existing extra that isn't a Dictionary<string, object?> is replaced by a new one, so
        // its old contents are lost.
        var extra = block.TryGetValue("extra", out var e)
            ? e as Dictionary<string, object?> ?? new Dictionary<string, object?>()
            : new Dictionary<string, object?>();
        extra["description"] = description;
        // The caller's block is changed in place and that same instance is returned.
        block["extra"] = extra;
        return block;
    }
}
