namespace Harbor.Agent.Sdk;

public sealed class HandlerNotImplementedException : Exception
{
    public string Handler { get; }
}
