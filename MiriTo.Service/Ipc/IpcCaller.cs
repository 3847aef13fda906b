namespace MiriTo.Service.Ipc;

/// <summary>
/// Who is asking, as far as the machine can say.
///
/// The account is recorded with the process number beside it, which ties lines of the audit
/// log to the same caller.
/// </summary>
public sealed record IpcCaller(string Account, uint ProcessId)
{
    /// <summary>
    /// The answer for a caller who is this process, not one on the pipe (the
    /// in-process transport): there is no token to ask.
    /// </summary>
    public static readonly IpcCaller InProcess =
        new(Environment.UserDomainName + "\\" + Environment.UserName + " (in-process)",
            (uint)Environment.ProcessId);

    /// <summary>
    /// A zero process number is left out, so such a caller prints as the bare account name.
    /// </summary>
    public override string ToString() =>
        ProcessId == 0 ? Account : $"{Account} (process {ProcessId})";
}
