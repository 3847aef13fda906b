using System.IO.Pipes;
using System.Security.Principal;
using MiriTo.Contracts;

namespace MiriTo.Core.Security;

/// <summary>
/// Whether the pipe a client reached is served by the agent service and not by a program that took
/// the name first. The service runs as LocalSystem, so the pipe it creates is owned by LocalSystem
/// or the Administrators group; any other owner is a squatter.
/// </summary>
public static class AgentPipeIdentity
{
    /// <summary>"" when the pipe is the agent's, otherwise why nothing should be sent to it.</summary>
    public static string Problem(NamedPipeClientStream pipe)
    {
        // Pipe ownership is a Windows notion; elsewhere the pipe is a socket in a folder only its
        // owner can write to.
        if (!OperatingSystem.IsWindows())
            return "";
        try
        {
            var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner is not null &&
                (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
                return "";
            return $"The pipe {IpcChannel.PipeName} is not served by the MiriTo Backup Agent service " +
                   $"(it belongs to {owner?.Value ?? "an unknown account"}). Nothing was sent to it.";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            return $"Could not check who serves the pipe {IpcChannel.PipeName} ({ex.Message}). Nothing was sent to it.";
        }
    }
}
