using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MiriTo.Engine.Files;

/// <summary>
/// A connection to a network share made as a given account, so a file set can read a share no
/// drive letter is mapped to. Released when disposed.
/// </summary>
/// <remarks>
/// A share already connected as another account is used as it is, with a <see cref="Warning"/>
/// saying so, rather than failing the job. Off Windows a share is read where it is mounted.
/// </remarks>
public sealed class NetworkConnection : IDisposable
{
    private const int ResourceTypeDisk = 1;
    private const int ErrorSessionCredentialConflict = 1219;
    private const int ErrorAlreadyAssigned = 85;

    private readonly string _shareRoot;
    private bool _connected;

    private NetworkConnection(string shareRoot) => _shareRoot = shareRoot;

    /// <summary>Something worth telling the user about this connection, or null.</summary>
    public string? Warning { get; private init; }

    public static NetworkConnection Connect(string shareRoot, string user, string password)
    {
        if (!OperatingSystem.IsWindows())
            return new NetworkConnection(shareRoot)
            {
                Warning = $"{shareRoot} is read as this machine already reaches it: share connections with an account are made on Windows only.",
            };

        var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = shareRoot };
        var result = WNetAddConnection2(resource, password, user, 0);
        if (result == 0)
            return new NetworkConnection(shareRoot) { _connected = true };

        // Windows allows one account per server in a session; a share already reached as
        // another one is read as that account.
        if (result is ErrorSessionCredentialConflict or ErrorAlreadyAssigned)
            return new NetworkConnection(shareRoot)
            {
                Warning = $"{shareRoot} is already connected as another account, so it is read as that account rather than {user}.",
            };

        throw new IOException($"Could not connect to {shareRoot} as {user}: {new Win32Exception(result).Message}");
    }

    public void Dispose()
    {
        if (!_connected || !OperatingSystem.IsWindows()) return;
        _connected = false;
        // Forced, so a file left open by a cancelled run does not keep the connection alive.
        WNetCancelConnection2(_shareRoot, 0, true);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);
}
