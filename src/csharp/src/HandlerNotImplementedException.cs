/*
 * Exception whose message and Handler property both carry the unimplemented handler's name.
 */
namespace Harbor.Agent.Sdk;

public sealed class HandlerNotImplementedException : Exception
{
    public HandlerNotImplementedException(string handler) : base($"handler not implemented: {handler}") { Handler = handler; }
    public string Handler { get; }
}
