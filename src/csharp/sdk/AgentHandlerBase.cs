/*
 * Gives every IAgentHandler callback an overridable default, so a derived agent overrides only the
 * callbacks it serves. Every default here ignores its connection, request and token and keeps no
 * fields, so the base holds no shared state and needs no order of calls. The defaults that throw
 * are expression bodies of methods that are not async, so the exception leaves the call itself
 * rather than being carried by a returned faulted task.
 */
using System.Text.Json;

namespace Harbor.Agent.Sdk;

/// <summary>
/// Per-method handler base. Notification callbacks complete without action, query callbacks return
/// unsupported or declining defaults, and callbacks that need an implementation throw
/// <see cref="HandlerNotImplementedException"/>.
/// </summary>
public abstract class AgentHandlerBase : IAgentHandler
{
    /// <summary>
    /// Completes at once and sends nothing over conn, so an agent that must acknowledge deliveries
    /// has to override this, as FileHandlerAgent does with its dedup and ack sequence.
    /// </summary>
    public virtual Task OnDeliverMessageAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Reports the dry run as unsupported through a completed task rather than an exception, so a
    /// missing override reaches the caller as an ordinary result.
    /// </summary>
    public virtual Task<DryRunResult> OnDryRunAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct) => Task.FromResult(DryRunResult.Unsupported);
    /// <summary>
    /// Follows the dry-run pattern: a missing override yields ResolveResult.Unsupported, never an
    /// error.
    /// </summary>
    public virtual Task<ResolveResult> OnResolveInstanceAsync(AgentConnection conn, DeliverMessage m, CancellationToken ct) => Task.FromResult(ResolveResult.Unsupported);
    /// <summary>
    /// Returns an error payload instead of throwing. This is the same shape FileHandlerAgent's
    /// summarize tool returns without a summarizer, so a tool call to an agent without this
    /// override still gets a result carrying tool_not_implemented.
    /// </summary>
    public virtual Task<object?> OnInvokeProvidedToolAsync(AgentConnection conn, InvokeProvidedToolRequest t, CancellationToken ct) => Task.FromResult<object?>(new { error = "tool_not_implemented" });
    /// <summary>
    /// Budget approval falls back to declining, but a permission check has no fallback decision:
    /// without an override the call throws before any task exists.
    /// </summary>
    public virtual Task<CheckPermissionResult> OnCheckPermissionAsync(AgentConnection conn, CheckPermissionRequest p, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnCheckPermissionAsync));
    /// <summary>
    /// Pending notifications are not dropped silently; an agent that receives them must override
    /// this or the call throws.
    /// </summary>
    public virtual Task OnDeliverPendingNotificationAsync(AgentConnection conn, PendingNotification n, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnDeliverPendingNotificationAsync));
    /// <summary>
    /// The lifecycle, resync, style, secrecy, silence and read notices all complete without effect,
    /// so ignoring them needs no override.
    /// </summary>
    public virtual Task OnContextLifecycleAsync(AgentConnection conn, ContextLifecycle e, CancellationToken ct) => Task.CompletedTask;
    public virtual Task OnResyncAsync(AgentConnection conn, ResyncContexts r, CancellationToken ct) => Task.CompletedTask;
    public virtual Task OnContextStyleAsync(AgentConnection conn, NotifyContextStyle style, CancellationToken ct) => Task.CompletedTask;
    public virtual Task OnContextSecrecyAsync(AgentConnection conn, NotifyContextSecrecy secrecy, CancellationToken ct) => Task.CompletedTask;
    public virtual Task OnLlmSilenceAsync(AgentConnection conn, NotifyLlmSilence silence, CancellationToken ct) => Task.CompletedTask;
    public virtual Task OnParticipantReadAsync(AgentConnection conn, NotifyParticipantRead read, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// No default summary string is produced; the call throws, and OnRestoreSceneAsync behaves the
    /// same way.
    /// </summary>
    public virtual Task<string> OnSceneSummaryRequestedAsync(AgentConnection conn, RequestSceneSummary request, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnSceneSummaryRequestedAsync));
    public virtual Task OnRestoreSceneAsync(AgentConnection conn, RestoreScene scene, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnRestoreSceneAsync));
    /// <summary>
    /// Each storage callback from here through OnStorageListAsync throws with its own method name.
    /// An agent that backs storage must therefore override every operation it is asked for,
    /// including the ones that return no value.
    /// </summary>
    public virtual Task OnStorageEnsureContainerAsync(AgentConnection conn, StorageEnsureContainer req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageEnsureContainerAsync));
    public virtual Task<StorageBeginUploadResult> OnStorageBeginUploadAsync(AgentConnection conn, StorageBeginUpload req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageBeginUploadAsync));
    public virtual Task<StorageCommitUploadResult> OnStorageCommitUploadAsync(AgentConnection conn, StorageCommitUpload req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageCommitUploadAsync));
    public virtual Task OnStorageAbortUploadAsync(AgentConnection conn, StorageAbortUpload req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageAbortUploadAsync));
    public virtual Task<StorageDownloadUrlResult> OnStorageGetDownloadUrlAsync(AgentConnection conn, StorageGetDownloadUrl req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageGetDownloadUrlAsync));
    public virtual Task OnStorageRenameAsync(AgentConnection conn, StorageRename req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageRenameAsync));
    public virtual Task OnStorageDeleteAsync(AgentConnection conn, StorageDelete req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageDeleteAsync));
    public virtual Task<StorageCopyResult> OnStorageCopyAsync(AgentConnection conn, StorageCopy req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageCopyAsync));
    public virtual Task<StorageElevateContextResult> OnStorageElevateContextAsync(AgentConnection conn, StorageElevateContext req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageElevateContextAsync));
    public virtual Task<StorageDeleteContainerResult> OnStorageDeleteContainerAsync(AgentConnection conn, StorageDeleteContainer req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageDeleteContainerAsync));
    public virtual Task<StorageListResult> OnStorageListAsync(AgentConnection conn, StorageList req, CancellationToken ct) => throw new HandlerNotImplementedException(nameof(OnStorageListAsync));
    /// <summary>
    /// Identity decisions, autostart, reminders and context closing complete without effect, like
    /// the other notification defaults.
    /// </summary>
    public virtual Task OnUserIdentityDecisionAsync(AgentConnection conn, UserIdentityDecision decision, CancellationToken ct) => Task.CompletedTask;
    public virtual Task OnAutostartAsync(AgentConnection conn, NotifyAutostart signal, CancellationToken ct) => Task.CompletedTask;
    public virtual Task OnReminderAsync(AgentConnection conn, DeliverReminder reminder, CancellationToken ct) => Task.CompletedTask;
    public virtual Task OnContextClosingAsync(AgentConnection conn, ContextClosing e, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Owner-consent gate for a budget request. Return an approved or a declined decision.
    /// Default declines with <c>handler_not_implemented</c>.
    /// </summary>
    public virtual Task<BudgetApproval> OnApproveBudgetAsync(AgentConnection conn, ApproveBudgetRequest r, CancellationToken ct)
        => Task.FromResult(BudgetApproval.Decline("handler_not_implemented"));

    /// <summary>
    /// Apply agent settings vended at (re)connect. Default does nothing.
    /// </summary>
    public virtual Task OnAgentSettingsAsync(AgentConnection conn, NotifyAgentSettings settings, CancellationToken ct)
        => Task.CompletedTask;
}
