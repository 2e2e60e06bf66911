namespace Harbor.Agent.Sdk;

/// <summary>
/// Closed vocabulary for the chat.message.<c>replyExpectation</c> wire
/// field. Tells the agent whether a human is waiting for a spoken-style
/// reply (typed chat: postbox) or whether the output is a background
/// artifact / tool turn (deposit trays, mail drops).
///
/// <para>This is the DE-mechanical layer — the decision of <i>whether to
/// speak at all</i>, not <i>where the text goes</i>.
/// <see cref="ReplyFraming.For"/> turns the same signal into cycle wording.</para>
///
/// <para>Producers that haven't been updated yet may omit the field or
/// send <see cref="Unspecified"/>. Consumers must treat an unrecognized
/// string like <see cref="Unspecified"/> (never crash the loop on one
/// vendor's typo).</para>
/// </summary>
public static class ReplyExpectations
{
    /// <summary>A person is waiting in Despatch — reply when the cycle ends.</summary>
    public const string Expected = "expected";

    /// <summary>
    /// Unset / legacy producers. Falls back to texture: human-looking
    /// messages (DM text, <c>isDm</c>, or real prose)
    /// read <see cref="Expected"/>; machine tickles stay neutral.
    /// </summary>
    public const string Unspecified = "unspecified";

    /// <summary>
    /// Background deposit or hook frame — preloaded as context; when
    /// there is nothing to surface the runtime returns the silent-turn
    /// token ("No reply.") with no text sent.
    /// </summary>
    public const string NotExpected = "not-expected";
}
