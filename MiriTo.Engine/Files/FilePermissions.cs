using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace MiriTo.Engine.Files;

/// <summary>
/// On Windows, who can open a file is decided by its access control list, not by the bytes a copy carries. A restored copy of
/// a private file would otherwise get whatever its new folder hands down. We record the access control list of every file and folder
/// that had one, as SDDL, pooled on content, and apply it back on restore.
///
/// We take only the explicit entries. A child inherits its folder's entries as it is created, so recording inherited entries would buy
/// nothing and cost the pool its deduplication. The folders are recorded as well, because the restored folder must hand its own entries
/// to the children made inside it. When the restoring account cannot set owners, only the access entries are applied, and the restore says so.
/// </summary>
public static class FilePermissions
{
    // Access and owner only. The group is left out of what is recorded.
    private const AccessControlSections Recorded = AccessControlSections.Access | AccessControlSections.Owner;

    /// <summary>
    /// The file's own access entries as SDDL, or null where it went unrecorded: off Windows, or at a path whose permissions
    /// the account is not allowed to read back.
    /// </summary>
    public static string? Capture(string path, bool isFolder)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            var security = isFolder
                ? new DirectoryInfo(path).GetAccessControl(Recorded)
                : (ObjectSecurity)new FileInfo(path).GetAccessControl(Recorded);
            // The descriptor is read with the same sections it is written with, so the group never
            // enters the SDDL that gets pooled.
            return ExplicitOnly(security.GetSecurityDescriptorSddlForm(Recorded));
        }
        catch (SystemException)
        {
            // A file the account may read but whose security cannot be read gives up its permissions rather than the backup.
            return null;
        }
    }

    /// <summary>The same descriptor without what it inherited and without its group.</summary>
    internal static string ExplicitOnly(string sddl)
    {
        var descriptor = new RawSecurityDescriptor(sddl);
        var discretionary = descriptor.DiscretionaryAcl;
        // Entries are removed from the end backwards so that each RemoveAce leaves the indexes
        // still to be visited unchanged.
        if (discretionary != null)
            for (var i = discretionary.Count - 1; i >= 0; i--)
                if ((discretionary[i].AceFlags & AceFlags.Inherited) != 0)
                    discretionary.RemoveAce(i);
        // The group is cleared here even though Recorded already leaves it out, so that nothing of
        // it reaches the SDDL that the pool compares.
        descriptor.Group = null;
        return descriptor.GetSddlForm(Recorded);
    }

    /// <summary>
    /// Records permissions onto the manifest: each file entry gets an index into one shared pool of descriptors, and each folder
    /// that had permissions is mapped by name to its index in that same pool.
    /// </summary>
    public static void Attach(FileManifest manifest, FileScan scan, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            return;

        var table = new Table();
        // The scan knows the live path of every file it queued; the manifest has the engine's own entry name.
        var liveOf = new Dictionary<string, ScannedFile>(scan.Files.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var file in scan.Files)
            liveOf[file.Entry] = file;
        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // A manifest entry that has no scanned file gets null rather than an index, because
            // there is no live path to read.
            entry.Permissions = liveOf.TryGetValue(entry.Entry, out var file) ? table.Add(Capture(file.LivePath, isFolder: false)) : null;
        }

        var folders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, name) in scan.AllFolders)
        {
            ct.ThrowIfCancellationRequested();
            // A folder whose permissions could not be read is simply left out of the map; it is
            // not given a null entry.
            if (table.Add(Capture(path, isFolder: true)) is { } index)
                folders[name] = index;
        }

        // Null rather than an empty list or map, so that a backup with no recorded permissions
        // writes neither field.
        manifest.Permissions = table.Descriptors.Count > 0 ? table.Descriptors : null;
        manifest.FolderPermissions = folders.Count > 0 ? folders : null;
    }

    /// <summary>The pool a backup writes its permissions into: one descriptor per distinct string, referred to by index.</summary>
    public sealed class Table
    {
        private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);

        public List<string> Descriptors { get; } = [];

        /// <summary>The index of these permissions, null when none were recorded.</summary>
        public int? Add(string? sddl)
        {
            if (sddl == null)
                return null;
            // The pool compares SDDL strings ordinally, so two descriptors are shared only when
            // their text matches exactly. An index is handed out once and stays valid for as long
            // as Descriptors only grows.
            if (!_index.TryGetValue(sddl, out var index))
            {
                index = Descriptors.Count;
                Descriptors.Add(sddl);
                _index[sddl] = index;
            }
            return index;
        }
    }

    /// <summary>
    /// Applies recorded permissions to restored paths and counts what went on and what did not. The restore privilege is
    /// enabled for as long as this lives, so owners can be set; without it only the access entries are applied.
    /// </summary>
    public sealed class Applier : IDisposable
    {
        private readonly bool _canSetOwner;
        private IDisposable? _privilege;

        public int Applied { get; private set; }
        public int Failed { get; private set; }

        /// <summary>True when the account could not take ownership: the access entries went in, owners did not.</summary>
        public bool OwnersSkipped { get; private set; }
        public string? FirstProblem { get; private set; }

        public Applier()
        {
            _privilege = Privileges.Enable("SeRestorePrivilege");
            // Owners can be set only when a privilege share was obtained. That share may have been
            // enabled by another holder earlier, and in that case the token is left unchanged.
            _canSetOwner = _privilege != null;
        }

        /// <summary>Releases this applier's share of the restore privilege; safe to call more than once.</summary>
        public void Dispose()
        {
            _privilege?.Dispose();
            _privilege = null;
        }

        /// <summary>Counts an item whose permissions could not be put on, keeping the first reason.</summary>
        public void Refuse(string path, string reason)
        {
            Failed++;
            FirstProblem ??= $"{path}: {reason}";
        }

        /// <summary>
        /// Puts a recorded descriptor on a path, replacing what it inherited. Off Windows nothing is done and nothing counted;
        /// a link is refused and counted as a failure.
        /// </summary>
        public void Apply(string path, bool isFolder, string sddl)
        {
            if (!OperatingSystem.IsWindows())
                return;
            // A link is refused before anything is written, so the descriptor is never set on
            // whatever the link points to.
            if (ReparsePoints.IsLink(path))
            {
                Refuse(path, "it is a link to another location");
                return;
            }
            try
            {
                // Without the restore privilege only the access section is taken from the SDDL, so
                // the owner it records is ignored rather than having the whole set refused.
                var sections = _canSetOwner ? AccessControlSections.Owner | AccessControlSections.Access : AccessControlSections.Access;
                // This flag is set for every Apply attempted without the privilege, including
                // those that fail afterwards.
                if (!_canSetOwner)
                    OwnersSkipped = true;

                if (isFolder)
                {
                    var security = new DirectorySecurity();
                    security.SetSecurityDescriptorSddlForm(sddl, sections);
                    new DirectoryInfo(path).SetAccessControl(security);
                }
                else
                {
                    var security = new FileSecurity();
                    security.SetSecurityDescriptorSddlForm(sddl, sections);
                    new FileInfo(path).SetAccessControl(security);
                }
                Applied++;
            }
            catch (SystemException error)
            {
                Failed++;
                // Only the first failure's message is kept; the ones after it add only to the
                // count.
                FirstProblem ??= $"{path}: {error.Message.Trim()}";
            }
        }

        /// <summary>What to say about permissions in the account of the restore, or null when nothing was applied or refused.</summary>
        public string? Summary()
        {
            // Null when nothing was applied or refused, so a restore with no permissions says
            // nothing about them.
            if (Applied == 0 && Failed == 0)
                return null;
            var summary = $"Permissions restored on {Applied:N0} item{(Applied == 1 ? "" : "s")}";
            if (OwnersSkipped)
                summary += " (access entries only: owners need the restore privilege, which this account does not have)";
            if (Failed > 0)
                summary += $"; {Failed:N0} could not be set, first: {FirstProblem}";
            return summary + ".";
        }
    }

    /// <summary>
    /// Enables a privilege in the current process token, shared between holders: the adjustment is undone when the last holder
    /// releases it. Returns null where the privilege cannot be enabled at all.
    /// </summary>
    internal static class Privileges
    {
        private const uint TokenAdjustPrivileges = 0x20;
        private const uint TokenQuery = 0x00000008;
        private const uint SePrivilegeEnabled = 0x2;
        // One shared adjustment per privilege: nested holders must not undo what an outer holder still relies on.
        private static readonly object Gate = new();
        private static readonly System.Collections.Generic.Dictionary<string, (int Holders, bool Enabled)> Held = new(StringComparer.OrdinalIgnoreCase);

        public static IDisposable? Enable(string name)
        {
            if (!OperatingSystem.IsWindows())
                return null;
            lock (Gate)
            {
                if (Held.TryGetValue(name, out var current))
                {
                    // Later holders only add to the count and keep the first holder's Enabled
                    // flag; the token is not touched again.
                    Held[name] = (current.Holders + 1, current.Enabled);
                    return new Release(name);
                }
                var outcome = Adjust(name, on: true);
                // A null outcome means the token cannot have this privilege at all, so no holder
                // entry is made and the caller is left with no owner setting.
                if (outcome is not true and not false)
                    return null;
                // Enabled is true only when this adjustment turned the privilege on; a privilege
                // that was already enabled is marked false so that the last release leaves it as
                // it found it.
                Held[name] = (1, outcome.Value);
                return new Release(name);
            }
        }

        // Whether the privilege is present and enabled, read from the token's own table of privileges.
        internal static bool IsEnabled(string name)
        {
            if (!OperatingSystem.IsWindows())
                return false;
            nint token = nint.Zero;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token))
                    return false;
                if (!LookupPrivilegeValue(null, name, out var luid))
                    return false;
                // This first call, with no buffer, is expected to fail; it is made only to learn
                // the buffer length in bytes.
                GetTokenInformation(token, TokenPrivilegesClass, nint.Zero, 0, out var length);
                if (length == 0)
                    return false;
                var buffer = Marshal.AllocHGlobal((int)length);
                try
                {
                    if (!GetTokenInformation(token, TokenPrivilegesClass, buffer, length, out _))
                        return false;
                    var count = Marshal.ReadInt32(buffer);
                    // Entries are 12 bytes after the count: the 8-byte LUID then the attributes.
                    for (var i = 0; i < count; i++)
                    {
                        // The 4 skips the leading count. For example, the third entry (i = 2)
                        // begins 4 + 2 × 12 = 28 bytes into the buffer.
                        var entry = buffer + 4 + i * 12;
                        if (Marshal.ReadInt64(entry) == luid)
                            return (Marshal.ReadInt32(entry + 8) & (int)SePrivilegeEnabled) != 0;
                    }
                    return false;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                if (token != nint.Zero)
                    CloseHandle(token);
            }
        }

        /// <summary>True when this call changed the privilege's state, false when it was already so, null when the call or the privilege was refused.</summary>
        private static bool? Adjust(string name, bool on)
        {
            nint token = nint.Zero;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token) ||
                    !LookupPrivilegeValue(null, name, out var luid))
                    return null;
                var requested = new TokenPrivileges { Count = 1, Luid = luid, Attributes = on ? SePrivilegeEnabled : 0 };
                var previous = default(TokenPrivileges);
                if (!AdjustTokenPrivileges(token, false, ref requested, (uint)Marshal.SizeOf<TokenPrivileges>(), ref previous, out _))
                    return null;
                // A privilege the token does not offer still "adjusts", with an ERROR_NOT_ALL_ASSIGNED warning.
                if (Marshal.GetLastWin32Error() != 0)
                    return null;
                // previous.Count of 0 means AdjustTokenPrivileges reported no change, so the
                // privilege already stood where it was asked to be; a nonzero count carries the
                // earlier state, and a change happened only if that state differs from the one
                // requested.
                return previous.Count == 0 ? !on : (previous.Attributes & SePrivilegeEnabled) == 0;
            }
            catch (Win32Exception)
            {
                return null;
            }
            finally
            {
                if (token != nint.Zero)
                    CloseHandle(token);
            }
        }

        /// <summary>One holder's share of <see cref="Enable"/>, undoing the token adjustment with the last of them.</summary>
        private sealed class Release(string name) : IDisposable
        {
            private bool _done;

            public void Dispose()
            {
                lock (Gate)
                {
                    // The _done check makes a second Dispose of the same share a no-op, so one
                    // holder cannot release another holder's share by disposing twice.
                    if (_done || !Held.TryGetValue(name, out var current))
                        return;
                    _done = true;
                    // While other holders remain, this release only lowers the count, and the
                    // privilege stays enabled for them.
                    if (current.Holders > 1)
                    {
                        Held[name] = (current.Holders - 1, current.Enabled);
                        return;
                    }
                    Held.Remove(name);
                    // Disable only what was turned on here.
                    if (current.Enabled)
                        Adjust(name, false);
                }
            }
        }

        [DllImport("kernel32.dll")]
        private static extern nint GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(nint process, uint access, out nint token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(
            nint token, bool disableAll, ref TokenPrivileges state, uint length, ref TokenPrivileges previous, out uint returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(nint token, int infoClass, nint info, uint length, out uint returnLength);

        // TOKEN_INFORMATION_CLASS.TokenPrivileges: the privileges the token offers and which of them are currently enabled.
        private const int TokenPrivilegesClass = 3;

        /// <summary>
        /// Pack = 4 places Luid at offset 4 and makes the struct 16 bytes, the layout of a
        /// one-entry TOKEN_PRIVILEGES; with default packing Luid would move to offset 8 and the
        /// size passed to AdjustTokenPrivileges would no longer match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint Count;
            public long Luid;
            public uint Attributes;
        }
    }
}
