namespace Harbor.Agent.Sdk;

/// <summary>
/// Synchronous result of PythonSandbox.py-eval — what the guest's
/// return value carried back over the wire. Mirrors
/// Python sdk's PyResult shape.
/// </summary>
/// <param name="Stdout">Whatever the script printed to stdout
/// (truncated to the per-call output cap, end of stream preserved
/// at the cost of head lines).</param>
/// <param name="Stderr">Same for stderr.</param>
/// <param name="Result">repr() of the last expression in the call;
/// empty when there's no result.</param>
/// <param name="ExecutionCount">IPython-style execution counter
/// — useful for variable persistence diagnostics.</param>
/// <param name="KernelRestarted">When true, the kernel was
/// transparently restarted during this call. Variables from prior
/// py.eval calls were wiped; the harbor lib was re-imported. Agent
/// SHOULD inspect this and adjust context if needed.</param>
/// <param name="DurationMs">Server-side wall time for the whole
/// py.eval cycle (queue + exec + flush), ms.</param>
/// <param name="Error"><c>KernelDied: ...</c>, plain error text,
/// or empty.</param>
public sealed record PyResult(
    string Stdout,
    string Stderr,
    string Result,
    int ExecutionCount,
    bool KernelRestarted,
    long DurationMs,
    string Error)
{
    /// <summary>
    /// Populated when a kernel restart happened across the conversation
    /// (e.g. previously-set variables were wiped).
    /// </summary>
    public string? KernelRestartHint { get; init; }

    /// <summary>
    /// Files written into <c>/scratch/out/</c> that came out empty
    /// (zero bytes) on flush — names minus dir. Useful for catching
    /// "tried to write but fsync didn't see bytes" bugs at run time.
    /// Optional; not all SDK versions surface it.
    /// </summary>
    public IReadOnlyList<string>? EmptyFiles { get; init; }

    /// <summary>
    /// Protected image bytes shipped back by the local Harbor (when runtime == "local"
    /// and the script invoked harbor.llm.imageGenerate). Carried as raw bytes — no
    /// artifact path. The caller decides where to write these or how to surface them.
    /// Because the local Harbor is a preview, no artifact is built for this path; the
    /// bytes are the return value of py.eval directly.
    /// </summary>
    public byte[]? DisplayData { get; init; }

    /// <summary>
    /// MIME type of <see cref="DisplayData"/>, e.g. "image/png".
    /// </summary>
    public string? DisplayMime { get; init; }
}
