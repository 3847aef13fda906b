namespace MiriTo.Core.Licensing;

/// <summary>The act of running a job when nobody is signed in, and the explanation offered when that is not allowed here.</summary>
public static class UnattendedPolicy
{
    /// <summary>Whether a job may run at this moment. Where the edition runs as a background service it always may; otherwise somebody must be signed in.</summary>
    public static bool MayRun(FeatureGate gate, bool anyUserSignedIn)
        => gate.BackgroundService || anyUserSignedIn;

    /// <summary>The sentence shown when a job came due and nobody was there to back up, on Solo. It is not an error; the choice it describes is the whole point of the unattended tiers.</summary>
    public static string Explain(string jobName, DateTime due, DateTime? next)
        => $"\"{jobName}\" was due at {due:g} but nobody is signed in to this machine. The Solo " +
           "edition backs up while you are signed in; Server and Datacenter run unattended, signed out, " +
           "as a Windows service. " + (next is null
               ? "It will run when the schedule next comes round and somebody is signed in."
               : $"The next attempt is {next:g}. Signing in before then is enough; so is a licence key.");
}
