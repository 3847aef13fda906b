namespace MiriTo.Engine.Notifications;

/// <summary>
/// What went wrong with a send through MiriTo's email service, as MailServiceAdvice tells it.
/// </summary>
public enum MailFailureKind
{
    /// <summary>The service could not be reached at all.</summary>
    Unreachable,
    /// <summary>The service refused this installation's credentials.</summary>
    NotEntitled,
    /// <summary>An hourly allowance, this installation's or the service's, was used up.</summary>
    Throttled,
    /// <summary>The service failed on its own side.</summary>
    ServiceFault,
    /// <summary>The service turned the message down for a reason of its own.</summary>
    Rejected,
}

/// <summary>
/// One failure of the email service, turned into words: the cause, the remedy when sending through
/// the customer's own mail server would help, and how many failures in a row an unattended run lets
/// pass before the remedy is given.
/// </summary>
/// <remarks>
/// The remedy follows the cause after a blank line, which is where MailServiceAdvice.CauseOf and
/// HasRemedy look for it.
/// </remarks>
public sealed record MailAdvice(MailFailureKind Kind, string Cause, string? Remedy, int RepeatsBeforeAdvising = 0)
{
    /// <summary>True when the remedy, sending through the customer's own mail server, applies.</summary>
    public bool SmtpWouldHelp => Remedy is not null;

    /// <summary>The cause, then the remedy after a blank line when there is one.</summary>
    public string Full => Remedy is null ? Cause : Cause + "\n\n" + Remedy;
}
