/*
 * Builds one text content item fluently from plain text and @mentions, recording each mention's
 * position so Build can emit it both as text metadata and as a routing recipient.
 */
using System.Text;

namespace Harbor.Agent.Sdk;

/// <summary>A built message: content items + routing-mention recipients.</summary>
public sealed record BuiltMessage(
    IReadOnlyList<object> Contents,
    IReadOnlyList<Recipient> Recipients);

public sealed class MessageBuilder
{
    private readonly StringBuilder _text = new();
    private readonly List<(string Id, int Offset, int Length)> _mentions = new();
    /// <summary>
    /// Running length in Unicode code points, not UTF-16 chars, so mention offsets are measured in
    /// code points.
    /// </summary>
    private int _len;

    public MessageBuilder Text(string s) { _text.Append(s); _len += CodePoints(s); return this; }

    public MessageBuilder Mention(string id, string displayName)
    {
        var literal = "@" + displayName;
        var offset = _len;
        var length = CodePoints(literal);
        _text.Append(literal);
        _len += length;
        _mentions.Add((id, offset, length));
        return this;
    }

    public BuiltMessage Build()
    {
        var data = new Dictionary<string, object?> { ["type"] = "text", ["data"] = _text.ToString() };
        var recipients = new List<Recipient>();
        // Mention spans go under extra only when at least one exists; without mentions the item
        // holds just type and data, and recipients stay empty.
        if (_mentions.Count > 0)
        {
            data["extra"] = new Dictionary<string, object?>
            {
                ["mentions"] = _mentions.Select(m => new Dictionary<string, object?>
                {
                    ["id"] = m.Id, ["offset"] = m.Offset, ["length"] = m.Length,
                }).ToList(),
            };
            recipients.AddRange(_mentions.Select(m => new Recipient(m.Id, m.Offset, m.Length)));
        }
        return new BuiltMessage(new List<object> { data }, recipients);
    }

    private static int CodePoints(string s)
    {
        var count = 0; var i = 0;
        // A high surrogate starts a pair that counts once: "a😀" has 3 chars but counts as 2.
        while (i < s.Length) { count++; i += char.IsHighSurrogate(s[i]) ? 2 : 1; }
        return count;
    }
}
