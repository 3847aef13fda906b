namespace MiriTo.Core.Archive;

/// <summary>
/// The password given does not open an encrypted entry (or none was given). Callers that hold
/// several candidate passwords catch this one to move on to the next; any other failure means
/// the archive itself is at fault.
/// </summary>
public sealed class WrongArchivePasswordException : Exception
{
    public WrongArchivePasswordException(string message) : base(message)
    {
    }
}
