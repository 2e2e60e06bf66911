namespace Harbor.Agent.Sdk;

/// <summary>
/// Capability slug constants the SDK participant set and new agents declare in their capabilities list at register.
/// Mirrors Python sdk; the harbor runtime treats these as opaque strings.
/// </summary>
public static class HarborCapabilities
{
    /// <summary>
    /// The slug strings go into the register payload and must stay identical to the Python sdk's
    /// values. A constant can be renamed, but its string must not change.
    /// </summary>
    public const string Chat = "chat";

    /// <summary>Workspace files listing / reading / writing — the SDK's <c>participant/files</c> handlers.</summary>
    public const string Files = "files";

    /// <summary>Airlock file converters — doc/xls/ppt → DPML.</summary>
    public const string Office = "office";

    public const string Search = "search";
    public const string Summarize = "summarize";

    /// <summary>Sat-mesh data exchange — tags.list, labels.set, etc.</summary>
    public const string Data = "data";

    /// <summary>Agent teams that want to publish approval.request cards — handled by the SDK's approval routing.</summary>
    public const string Approval = "approval";

    /// <summary>
    /// Agent can handle an <c>IMAGE</c>-kind TaskCreated event —
    /// typically <c>ImageFromText</c>, but also <c>ImageEdit</c> /
    /// <c>ImageVariation</c>. Drives the periodic
    /// <c>Task.search(kind="IMAGE", capabilities=sdk.image)</c> poll.
    /// </summary>
    public const string Image = "image";

    /// <summary>
    /// Agent can extract text from images. Drives the periodic
    /// <c>Task.search(kind="OCR", capabilities=sdk.ocr)</c> poll.
    /// </summary>
    public const string Ocr = "ocr";

    /// <summary>
    /// Agent can apply the masks returned by redact-capable judges.
    /// Drives the periodic <c>Task.search(kind="REDACTION", capabilities=sdk.redact)</c> poll.
    /// </summary>
    public const string Redact = "redact";

    /// <summary>
    /// Agent can surface alerts to a human via approval.card or toast.
    /// Drives the periodic <c>Task.search(kind="NOTIFY", capabilities=sdk.notify)</c> poll.
    /// </summary>
    public const string Notify = "notify";

    /// <summary>
    /// Agent can author code (codegen) or read code (analysis).
    /// Drives the periodic <c>Task.search(kind="CODE_GEN" | "CODE_REVIEW", capabilities=sdk.code)</c>
    /// poll. Same capability sub-tag covers both TaskKinds — in practice
    /// a single teammate owns both sides of an in-workspace dev loop.
    /// </summary>
    public const string Code = "code";

    /// <summary>
    /// Agent can decompose an intent into a multi-step plan.
    /// Drives the periodic <c>Task.search(kind="PLAN", capabilities=sdk.planning)</c> poll.
    /// </summary>
    public const string Planning = "planning";

    /// <summary>
    /// Agent can review a plan / patch / design. Drives the periodic
    /// <c>Task.search(kind="REVIEW", capabilities=sdk.review)</c> poll.
    /// </summary>
    public const string Review = "review";

    /// <summary>
    /// Agent claims a talent/subject-expert specialty — it will take an
    /// in-app <c>Task.create(dispute, capabilities=[people, dispute])</c>
    /// dispatch. Teams declaring this are auto-granted the
    /// <c>bit:.people.read / bit:.people.write / bit:.tasks.write</c>
    /// LLM bits at register AND routed human DM/speech turns (their
    /// <c>vocation.md</c>/<c>contract.md</c> reach the responding model).
    /// </summary>
    public const string People = "people";
}
