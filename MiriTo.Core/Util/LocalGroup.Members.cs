using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MiriTo.Core.Util;

public static partial class LocalGroup
{
    // MAX_PREFERRED_LENGTH: the API allocates a buffer large enough for every member at once.
    private const int MaxPreferredLength = -1;

    /// <summary>
    /// The SIDs of a local group's members. False when the group does not exist or cannot be read,
    /// and always off Windows, which has no local groups of this kind.
    /// </summary>
    private static bool TryGetMembers(string group, out List<SecurityIdentifier> members)
    {
        members = new List<SecurityIdentifier>();
        if (!OperatingSystem.IsWindows()) return false;
        nint buffer = 0;
        try
        {
            int status = NetLocalGroupGetMembers(null, group, 0, out buffer, MaxPreferredLength,
                out int read, out _, 0);
            if (status == NerrGroupNotFound) return false;
            // With the preferred length unlimited, more data is not expected; what was read is kept.
            if (status != NerrSuccess && status != ErrorMoreData) return false;
            int size = Marshal.SizeOf<LocalGroupMembersInfo0>();
            for (int i = 0; i < read; i++)
            {
                var info = Marshal.PtrToStructure<LocalGroupMembersInfo0>(buffer + i * size);
                if (info.Sid != 0) members.Add(new SecurityIdentifier(info.Sid));
            }
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or ArgumentException)
        {
            members.Clear();
            return false;
        }
        finally
        {
            if (buffer != 0) NetApiBufferFree(buffer);
        }
    }
}
