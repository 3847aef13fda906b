/*
 * Answers membership questions about the machine's local groups by comparing the member SIDs that
 * TryGetMembers yields with the SIDs Windows reports for the current user and process token.
 * ContainsCurrentUser checks the group's stored membership, while TokenHasGroup checks the running
 * token, so right after the user is added the first can be true while the second stays false until
 * the next sign-in. ContainsCurrentUser and TokenHasGroup answer false, and AdministratorsMembers
 * an empty list, when a group or name cannot be read or mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MiriTo.Core.Util;

/// <summary>Membership queries against the machine's local groups.</summary>
public static partial class LocalGroup
{
    /// <summary>
    /// These are status codes that NetLocalGroupGetMembers returns.
    /// </summary>
    private const int NerrSuccess = 0;
    private const int NerrGroupNotFound = 2220;
    private const int ErrorMoreData = 234;

    [DllImport("netapi32.dll", EntryPoint = "NetLocalGroupGetMembers", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(string? serverName, string groupName, int level, out nint buffer,
        int prefMaxLen, out int entriesRead, out int totalEntries, nint resumeHandle);

    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    public static bool Exists(string group) => TryGetMembers(group, out _);

    public static bool ContainsCurrentUser(string group)
    {
        if (!TryGetMembers(group, out var members))
            return false;
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var user = identity.User;
            if (user is null)
                return false;
            // SecurityIdentifier.Equals compares SIDs by value, so the user matches a listed
            // member with the same SID.
            return members.Any(sid => sid.Equals(user));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether the current process token already carries the group (membership takes effect at sign-in).</summary>
    public static bool TokenHasGroup(string group)
    {
        try
        {
            // A group whose members cannot be read gives false before the token is looked at.
            if (!TryGetMembers(group, out _))
                return false;
            using var identity = WindowsIdentity.GetCurrent();
            // Qualifying the name with the machine name resolves the local group rather than a
            // domain account of the same name.
            var groupSid = ResolveGroupSid(group);
            if (groupSid is null)
                return false;
            var groups = identity.Groups;
            // identity.Groups lists the group SIDs captured in the token when it was made, so a
            // membership added after sign-in is absent here.
            return groups is not null && groups.Any(g => g.Equals(groupSid));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The members of the built-in Administrators group, under its localized name; empty when unreadable.</summary>
    public static List<SecurityIdentifier> AdministratorsMembers()
    {
        try
        {
            // Translating the well-known SID yields "DOMAIN\Name" in the system's language, for
            // example "BUILTIN\Administrators" on English Windows.
            var account = ((NTAccount)new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                .Translate(typeof(NTAccount))).Value;
            // For "BUILTIN\Administrators" the backslash is at 7, so start is 8 and the bare name
            // "Administrators" is looked up. With no backslash, IndexOf gives -1, start is 0 and
            // the whole name is kept.
            var start = account.IndexOf('\\') + 1;
            return TryGetMembers(account.Substring(start, account.Length - start), out var members)
                ? members
                : new List<SecurityIdentifier>();
        }
        catch (Exception e) when (e is IdentityNotMappedException || e is SystemException)
        {
            return new List<SecurityIdentifier>();
        }
    }

    private static SecurityIdentifier? ResolveGroupSid(string group)
    {
        try
        {
            return (SecurityIdentifier)new NTAccount(Environment.MachineName, group).Translate(typeof(SecurityIdentifier));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This is the level-0 member record of NetLocalGroupGetMembers, holding a pointer to the
    /// member's SID.
    /// </summary>
    private struct LocalGroupMembersInfo0
    {
        public nint Sid;
    }
}
