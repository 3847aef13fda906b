using System.DirectoryServices;
using System.Text;
using MiriTo.Core.Diagnostics;

namespace MiriTo.App.Services;

/// <summary>The mail address Active Directory holds for the signed-in Windows account, when there is one.</summary>
public static class CurrentUserMail
{
    /// <summary>Null off a domain, for an account without an address, or when the directory does not answer in time.</summary>
    public static Task<string?> TryResolveAsync() => Task.Run(() =>
    {
        try
        {
            using var searcher = new DirectorySearcher(
                $"(&(objectCategory=person)(objectClass=user)(sAMAccountName={Escape(Environment.UserName)}))",
                ["mail"])
            {
                ClientTimeout = TimeSpan.FromSeconds(5),
                ServerTimeLimit = TimeSpan.FromSeconds(5),
            };
            var result = searcher.FindOne();
            if (result is null || result.Properties["mail"].Count == 0)
                return null;
            var mail = result.Properties["mail"][0] as string;
            return string.IsNullOrWhiteSpace(mail) ? null : mail.Trim();
        }
        catch (Exception ex)
        {
            // A workgroup machine has no directory to ask; that is the ordinary case, not a fault.
            AppLog.Debug("No directory mail address for the signed-in account: " + ex.Message);
            return null;
        }
    });

    /// <summary>Escapes an LDAP filter value (RFC 4515), so an account name can't change the query.</summary>
    private static string Escape(string value)
    {
        var text = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            text.Append(c switch
            {
                '\\' => @"\5c",
                '*' => @"\2a",
                '(' => @"\28",
                ')' => @"\29",
                '\0' => @"\00",
                _ => c.ToString(),
            });
        }
        return text.ToString();
    }
}
