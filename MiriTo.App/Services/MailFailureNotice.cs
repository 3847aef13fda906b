using System.Windows;
using MiriTo.Engine.Notifications;

namespace MiriTo.App.Services;

/// <summary>
/// A failed test mail, told in one line, with the agent's reasoning (what follows the cause after
/// a blank line, see <see cref="MailServiceAdvice"/>) shown only when the agent sent any.
/// </summary>
public static class MailFailureNotice
{
    public static string Summary(Exception ex) => MailServiceAdvice.CauseOf(ex.Message);

    public static bool HasReasoning(Exception ex) => MailServiceAdvice.HasRemedy(ex.Message);

    public static void Explain(Window owner, Exception ex) =>
        MessageBox.Show(owner, Reasoning(ex), "Test email not sent", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Shows the reasoning and asks whether to send through the organisation's own mail server; true for yes.</summary>
    public static bool AskToConfigureSmtp(Window owner, Exception ex) =>
        MessageBox.Show(owner,
            Reasoning(ex) + "\n\nSet up your own mail server now?",
            "Test email not sent", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes;

    private static string Reasoning(Exception ex)
    {
        var message = ex.Message.Trim();
        var blank = message.IndexOf("\n\n", StringComparison.Ordinal);
        return blank < 0 ? message : Summary(ex) + "\n\n" + message[(blank + 2)..].Trim();
    }
}
