namespace MiriTo.App.Services;

/// <summary>
/// The agent's own answer to a request it refused (IpcResponse.Ok = false), shown to the user as
/// it is. A connection that failed is not one of these: it surfaces as the transport's exception.
/// </summary>
public sealed class AgentException : Exception
{
    public AgentException(string message) : base(message) { }
}
