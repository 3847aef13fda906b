using System.Security.AccessControl;
using System.Security.Principal;
using MiriTo.Core.Util;

namespace MiriTo.Core.Security;

/// <summary>
/// Whether a folder or file that the service runs or reads can be trusted. The service runs as
/// LocalSystem, so if an account other than the trusted ones can change such a folder or file,
/// that account could make the service run its own code.
/// </summary>
public static class TrustedPath
{
    // TrustedInstaller, the account that owns the operating system's files.
    private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>
    /// Access entries can carry the generic bits unmapped, so a rule granting generic write or
    /// generic all must be caught by its raw value. FileSystemRights has no member for either,
    /// hence the casts.
    /// </summary>
    private const int GenericWrite = 0x40000000;
    private const int GenericAll = 0x10000000;

    /// <summary>
    /// Any one of these lets an account alter the object's content, delete it, or rewrite its owner
    /// or permissions.
    /// </summary>
    private const FileSystemRights Changes =
        FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
        | (FileSystemRights)GenericWrite | (FileSystemRights)GenericAll;

    // What lets an account on a folder further up take a child away and put another in its place.
    private const FileSystemRights ReplacesChildren =
        FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
        | (FileSystemRights)GenericAll;

    public static string FolderProblem(string folder, string what)
    {
        // Trimming first keeps leading spaces from hiding the two-backslash share prefix from the
        // check below; on Windows, forward slashes are read as backslashes, as the system reads them.
        string path = folder.Trim();
        if (path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).StartsWith("\\\\", StringComparison.Ordinal))
        {
            return what + " is on a network share (" + path + "). The service runs these tools as LocalSystem, so "
                + "whoever controls that share could run anything on this computer. Use a folder on a local disk.";
        }

        try
        {
            var dir = new DirectoryInfo(Path.GetFullPath(path));
            if (!dir.Exists)
            {
                return what + " (" + path + ") does not exist.";
            }

            // Off Windows there are no ACLs to read; the mode bits say the same thing.
            if (!OperatingSystem.IsWindows()) return UnixProblem(what, dir);

            // The trusted set is built once and reused for the folder, its files and every parent.
            var trusted = TrustedSids();
            string broke = UntrustedWriter(dir.GetAccessControl(), trusted, Changes, true);
            if (broke != null)
            {
                return Refuse(what, dir.FullName, broke);
            }

            // The files directly in the folder are checked too, up to 5,000 of them.
            foreach (FileInfo file in dir.EnumerateFiles().Take(5_000))
            {
                broke = UntrustedWriter(file.GetAccessControl(), trusted, Changes, false);
                if (broke != null)
                {
                    return Refuse(what, file.FullName, broke);
                }
            }

            // A folder further up could have this one taken away and replaced.
            for (DirectoryInfo up = dir.Parent; up != null; up = up.Parent)
            {
                broke = UntrustedWriter(up.GetAccessControl(), trusted, ReplacesChildren, true);
                if (broke != null)
                {
                    return Refuse(what, up.FullName, broke);
                }
            }

            // An empty string means nothing untrusted was found. Every refusal or failure returns
            // a non-empty message.
            return "";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or ArgumentException
            or NotSupportedException or InvalidOperationException or System.Security.SecurityException
            or IdentityNotMappedException)
        {
            // If the permissions cannot be read, the path is reported as a problem rather than
            // passed.
            return what + " (" + path + ") could not be checked: " + ex.Message;
        }
    }

    public static string FileProblem(string file, string what)
    {
        string path = file.Trim();
        if (path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).StartsWith("\\\\", StringComparison.Ordinal))
        {
            return what + " is on a network share (" + path + "). Copy it to a folder on a local disk that only "
                + "administrators can change.";
        }

        try
        {
            var info = new FileInfo(Path.GetFullPath(path));
            if (!info.Exists)
            {
                return what + " (" + path + ") does not exist.";
            }

            if (!OperatingSystem.IsWindows()) return UnixProblem(what, info);

            string broke = UntrustedWriter(info.GetAccessControl(), TrustedSids(), Changes, false);
            return broke != null ? Refuse(what, info.FullName, broke) : "";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or ArgumentException
            or NotSupportedException or InvalidOperationException or System.Security.SecurityException
            or IdentityNotMappedException)
        {
            return what + " (" + path + ") could not be checked: " + ex.Message;
        }
    }

    private static string Refuse(string what, string path, string who) =>
        what + " cannot be used: " + who + " can change " + path + ", and the MiriTo service runs or reads it as "
        + "LocalSystem — so that account could run its own code with full control of this computer. Move it to a "
        + "folder only administrators can change (under Program Files, for example), or remove that permission, "
        + "and save again.";

    /// <summary>
    /// The same check from POSIX mode bits: the object (and, for a folder, the files in it) must not
    /// be writable by its group or by others, and no folder above it may let them replace it (a
    /// sticky folder such as /tmp lets each account remove only its own entries).
    /// </summary>
    private static string UnixProblem(string what, FileSystemInfo target)
    {
        const UnixFileMode OthersWrite = UnixFileMode.GroupWrite | UnixFileMode.OtherWrite;
        const string Who = "an account other than the owner";
        if ((target.UnixFileMode & OthersWrite) != 0)
            return Refuse(what, target.FullName, Who);
        if (target is DirectoryInfo dir)
        {
            foreach (FileInfo file in dir.EnumerateFiles().Take(5_000))
                if ((file.UnixFileMode & OthersWrite) != 0)
                    return Refuse(what, file.FullName, Who);
        }
        DirectoryInfo? up = target is DirectoryInfo d ? d.Parent : ((FileInfo)target).Directory;
        for (; up != null; up = up.Parent)
        {
            var mode = up.UnixFileMode;
            if ((mode & OthersWrite) != 0 && (mode & UnixFileMode.StickyBit) == 0)
                return Refuse(what, up.FullName, Who);
        }
        return "";
    }

    /// <summary>Which untrusted account can change this object, or null if none can.</summary>
    internal static string UntrustedWriter(FileSystemSecurity security, IReadOnlySet<SecurityIdentifier> trusted,
        FileSystemRights rights, bool isContainer)
    {
        // An owner can rewrite the permissions whatever the rules say, so an untrusted owner is
        // refused before any rule is read.
        if (security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner && !trusted.Contains(owner))
        {
            return Name(owner) + " (the owner)";
        }

        // Inherited rules count as much as explicit ones. Reading identities as SIDs means
        // accounts that no longer resolve still appear.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny rules are not subtracted. An untrusted allow is reported even if a deny also
            // applies.
            if (rule.AccessControlType != AccessControlType.Allow)
            {
                continue;
            }

            // A rule that covers only what is under a folder rather than the folder itself
            // cannot change the folder.
            if (isContainer && rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
            {
                continue;
            }

            // A rule counts if it holds even one of the requested rights.
            if ((rule.FileSystemRights & rights) == 0)
            {
                continue;
            }

            // An identity that is not a SID cannot be matched against the trusted set, so it
            // counts as untrusted.
            if (rule.IdentityReference is not SecurityIdentifier granted || !trusted.Contains(granted))
            {
                return rule.IdentityReference is SecurityIdentifier sid
                    ? Name(sid)
                    : rule.IdentityReference.Value;
            }
        }

        return null;
    }

    internal static HashSet<SecurityIdentifier> TrustedSids()
    {
        var set = new HashSet<SecurityIdentifier>
        {
            new(WellKnownSidType.LocalSystemSid, null),
            new(WellKnownSidType.BuiltinAdministratorsSid, null),
            new(WellKnownSidType.CreatorOwnerSid, null),
            new("S-1-3-4"), // Owner Rights
            new(TrustedInstaller),
        };

        // The identity holds a token handle, so it is disposed here.
        using (WindowsIdentity current = WindowsIdentity.GetCurrent())
        {
            if (current.User != null)
            {
                // The account this process runs as is trusted too.
                set.Add(current.User);
            }
        }

        // Members of the local Administrators group are trusted by SID as well as through the
        // group itself.
        foreach (SecurityIdentifier admin in LocalGroup.AdministratorsMembers())
        {
            set.Add(admin);
        }

        return set;
    }

    private static string Name(SecurityIdentifier sid)
    {
        try
        {
            // Translate throws for SIDs with no account name, such as deleted accounts. The raw
            // SID string is shown instead.
            return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or SystemException)
        {
            return sid.Value;
        }
    }
}
