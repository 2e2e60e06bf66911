namespace Harbor.Agent.Sdk;

/// <summary>
/// How a stamp's <c>language</c> tag was determined.
///
/// <para>The wire-level <c>source</c> field on the
/// <c>chat.reply.language</c> event. UIs decide their own
/// chrome from this (e.g. an info-tooltip vs a quiet caption).</para>
/// </summary>
public static class ReplyLanguageSources
{
    /// <summary>
    /// The sender tagged the bubble deliberately, e.g. a chat client's
    /// per-segment pickers tagging an English phrase inside a Chinese
    /// bubble.
    /// </summary>
    public const string Explicit = "explicit";

    /// <summary>
    /// The content-language service's detector emitted this language,
    /// either because the sender didn't set one or because its declared
    /// tag disagreed with the content.
    /// </summary>
    public const string Detected = "detected";
}
