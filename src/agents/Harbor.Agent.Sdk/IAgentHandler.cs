using System.Threading;
using System.Threading.Tasks;

namespace Harbor.Agent.Sdk;

/// <summary>
/// The surface an agent implements. Every notification type the backend may send
/// gets a method.
/// </summary>
public interface IAgentHandler
{
    /// <summary>* A composed tagged message addressed to this participant (default per-participant).</summary>
    Task OnDeliverMessageAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct);

    /// <summary>* Take-path verdict — identical to DeliverMessage except reply_kind is "dry_run_result".</summary>
    Task<DryRunResult> OnDryRunAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct);

    /// <summary>* Backend asks: does this agent serve the instance for (kind, reference)?
    /// [KIND]/[REF] unknown-message resolution — "resolve, don't invent": claim the id (backed
    /// by a real conversation) or mint one (backed by a real instance) — never hand back a
    /// phantom id. Return a not-found result when this agent does not serve the reference.</summary>
    Task<ResolveResult> OnResolveInstanceAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct);

    /// <summary>* Backend-provided tool invocation ("provides" closure). The reply's result
    /// is a tool-result object — {"ok":true,"projection":...} or {"ok":false,
    /// "error":"&lt;KIND&gt;:&lt;rule&gt;"} (§4.1). ok:false is a DELIVERED reply, never
    /// UNSERVICEABLE.</summary>
    Task<object?> OnInvokeProvidedToolAsync(AgentConnection conn, InvokeProvidedToolRequest t, CancellationToken ct);

    /// <summary>* Backend asks whether a provider may perform an operation on a target
    /// resource within a context. The permission prompt bound to the TARGET owner
    /// (<c>check_permission</c> §III.4): reply PERMIT or DENY
    /// (<see cref="CheckPermissionResult"/>).</summary>
    Task<CheckPermissionResult> OnCheckPermissionAsync(AgentConnection conn, CheckPermissionRequest p, CancellationToken ct);

    /// <summary>[PEND-DELIVERY][PENDING-ENQUEUE] Attention-bus notification — every item a
    /// project's durable bus holds is ONE signal under a stable cluster id, so the bus
    /// UPSERTS — each submit/retract supersedes the one pill and each redelivery
    /// refreshes its liveness stamp; the pill is data, not a code path.</summary>
    Task OnDeliverPendingNotificationAsync(AgentConnection conn, PendingNotification n, CancellationToken ct);

    /// <summary>* Fire-and-forget lifecycle observation for a context this agent serves.</summary>
    Task OnContextLifecycleAsync(AgentConnection conn, ContextLifecycle e, CancellationToken ct);

    /// <summary>* Backend asks what this router should re-register for its served
    /// project (resync trigger is any backend start, not just after a crash).</summary>
    Task OnResyncAsync(AgentConnection conn, ResyncContexts r, CancellationToken ct);

    /// <summary>* The backend has assigned this context a render STYLE after placement.
    /// Stamp the style via apply_context_style; the backend asked once, so a
    /// missed stroke is retired rather than re-requested.</summary>
    Task OnContextStyleAsync(AgentConnection conn, NotifyContextStyle style, CancellationToken ct);

    /// <summary>* The secrecy standing for a context this agent hosts.
    /// Stamp via apply_context_secrecy, advisory on failure.</summary>
    Task OnContextSecrecyAsync(AgentConnection conn, NotifyContextSecrecy secrecy, CancellationToken ct);

    /// <summary>* The backend has resolved a user-identity decision for a context this
    /// agent hosts. ADVISORY: the final verdict arrives later on the chain.</summary>
    Task OnUserIdentityDecisionAsync(AgentConnection conn, UserIdentityDecision decision, CancellationToken ct);

    /// <summary>* Deferred launch: autostart fired for a placement bound to this served
    /// project (at this agent's discretion).</summary>
    Task OnAutostartAsync(AgentConnection conn, NotifyAutostart signal, CancellationToken ct);

    /// <summary>* The reminder anchor — the backend's liveness sweep found a
    /// REMINDER PENDING composition overdue, un-cancelled, for
    /// a participant this agent serves. Re-deliver the named pending composition via
    /// enqueue_message. Retries are the backend's sweep.</summary>
    Task OnReminderAsync(AgentConnection conn, DeliverReminder reminder, CancellationToken ct);

    /// <summary>* Broadcast-only — context-closure cleanup. No reply supported; clean up project/cluster.</summary>
    Task OnContextClosingAsync(AgentConnection conn, ContextClosing e, CancellationToken ct);

    /// <summary>* The token-budget hold's API machine. **request_response — mandatory**:
    /// the caller awaits the reply and the TAKE may not land until it does. Reply with
    /// <see cref="BudgetApproval"/>(Approved: true | false + reason); a null or
    /// thrown reply is a decline.</summary>
    Task<BudgetApproval> OnApproveBudgetAsync(AgentConnection conn, ApproveBudgetRequest r, CancellationToken ct);

    /// <summary>* Config change — every served scope's harbor per-provider value map,
    /// re-pushed on each change.</summary>
    Task OnAgentSettingsAsync(AgentConnection conn, NotifyAgentSettings settings, CancellationToken ct);

    // Default implementations below are the seam for evolution: when this SDK ships a new
    // notification type a router hasn't implemented yet, the router must still COMPILE.
    // Advisory notifications are ignored; the rest FAIL LOUDLY naming the missing handler.

    /// <summary>* Attention abatement per session — a contended session's agent has
    /// settled. ADVISORY; cardless sessions may skip.</summary>
    public Task OnLlmSilenceAsync(AgentConnection conn, NotifyLlmSilence silence, CancellationToken ct) => Task.CompletedTask;

    /// <summary>* Delivery acknowledgment — a recipient read an envelope. ADVISORY.</summary>
    public Task OnParticipantReadAsync(AgentConnection conn, NotifyParticipantRead read, CancellationToken ct) => Task.CompletedTask;

    /// <summary>* Backend asks this router for a SCENE SUMMARY.</summary>
    public Task<string?> OnSceneSummaryRequestedAsync(AgentConnection conn, RequestSceneSummary request, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnSceneSummaryRequestedAsync));

    /// <summary>* Backend hands this router a scene to restore (fire-and-forget).</summary>
    public Task OnRestoreSceneAsync(AgentConnection conn, RestoreScene scene, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnRestoreSceneAsync));

    /// <summary>* Backend asks: idempotently ensure the container node (and its parents) exist.</summary>
    public Task OnStorageEnsureContainerAsync(AgentConnection conn, StorageEnsureContainer req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageEnsureContainerAsync));

    /// <summary>* Mint + open a write token. The router may not invent file identity — the backend
    /// supplies storage_web_id.</summary>
    public Task<StorageBeginUploadResult> OnStorageBeginUploadAsync(AgentConnection conn, StorageBeginUpload req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageBeginUploadAsync));

    /// <summary>* Commit a written parcel under a minted write token; identity must match the token.</summary>
    public Task<StorageCommitUploadResult> OnStorageCommitUploadAsync(AgentConnection conn, StorageCommitUpload req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageCommitUploadAsync));

    /// <summary>* Abort a write session and delete the staged tmp file.</summary>
    public Task OnStorageAbortUploadAsync(AgentConnection conn, StorageAbortUpload req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageAbortUploadAsync));

    /// <summary>* Mint a read token for a committed file.</summary>
    public Task<StorageDownloadUrlResult> OnStorageGetDownloadUrlAsync(AgentConnection conn, StorageGetDownloadUrl req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageGetDownloadUrlAsync));

    /// <summary>* Rename a committed file or directory; backend owns folio/path atomicity.</summary>
    public Task OnStorageRenameAsync(AgentConnection conn, StorageRename req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageRenameAsync));

    /// <summary>* Delete a committed file, or a directory with force: true.</summary>
    public Task OnStorageDeleteAsync(AgentConnection conn, StorageDelete req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageDeleteAsync));

    /// <summary>* In-place COW copy of a committed file.</summary>
    public Task<StorageCopyResult> OnStorageCopyAsync(AgentConnection conn, StorageCopy req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageCopyAsync));

    /// <summary>
    /// Not advisory, so the default fails loudly: a router that does not override this still
    /// compiles, but each request throws HandlerNotImplementedException naming this method rather
    /// than returning an empty StorageElevateContextResult. Override it in any router that serves
    /// storage for its contexts.
    /// </summary>
    public Task<StorageElevateContextResult> OnStorageElevateContextAsync(AgentConnection conn, StorageElevateContext req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageElevateContextAsync));

    /// <summary>
    /// Default throws HandlerNotImplementedException naming this method, like the other storage
    /// members. A silent default would hand the backend a reply that reads as a completed container
    /// deletion. Directory deletes of committed files go through OnStorageDeleteAsync; this member
    /// carries its own request and result types.
    /// </summary>
    public Task<StorageDeleteContainerResult> OnStorageDeleteContainerAsync(AgentConnection conn, StorageDeleteContainer req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageDeleteContainerAsync));

    /// <summary>* Containers in the requested listing scope</summary>
    public Task<StorageListResult> OnStorageListAsync(AgentConnection conn, StorageList req, CancellationToken ct)
        => throw new HandlerNotImplementedException(nameof(OnStorageListAsync));
}
