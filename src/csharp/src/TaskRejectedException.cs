/*
 * Exception holding a rejection reason, also its message, plus an optional kind.
 */
namespace Harbor.Agent.Sdk;

public sealed class TaskRejectedException : Exception
{
    public TaskRejectedException(string reason, string? kind = null) : base(reason) { Reason = reason; Kind = kind; }
    public string Reason { get; }
    public string? Kind { get; }
}
