/*
 * Asks the Windows Terminal Services API for every session on the local machine, and answers true
 * as soon as one is active and has a non-blank user name. AnyUserSignedIn enumerates the sessions,
 * reads each fixed-size record out of the returned array, and calls HasUser only for the active
 * ones. Each buffer the API hands back is released with WTSFreeMemory in a finally block. Failures
 * are treated two ways: a failed enumeration or an exception answers true, while a failed
 * user-name query counts that session as having no user.
 */
using System;
using System.Runtime.InteropServices;

namespace MiriTo.Core.Util;

/// <summary>
/// Whether any user is signed in to an active session on this machine. Any failure to enumerate the
/// sessions answers "yes", so callers never act as if the machine were unattended by mistake.
/// </summary>
public static class InteractiveSession
{
    /// <summary>
    /// These are the WTS_CONNECTSTATE_CLASS value for an active session and the WTS_INFO_CLASS
    /// value for the user-name query, and they must match the API's numbering.
    /// </summary>
    private const int WtsActive = 0;
    private const int WtsUserName = 5;

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(nint server, int reserved, int version, out nint sessions, out int count);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, uint sessionId, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint memory);

    public static bool AnyUserSignedIn()
    {
        nint sessions = IntPtr.Zero;
        try
        {
            // A zero server handle means the local machine, and the API requires version 1.
            if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out sessions, out var count))
                return true;

            var size = Marshal.SizeOf<SessionInfo>();
            for (var i = 0; i < count; i++)
            {
                // The records lie back to back, so record i starts i * size bytes into the buffer.
                // SessionInfo's field order must match the native record for this read to be
                // correct.
                var session = Marshal.PtrToStructure<SessionInfo>(sessions + i * size);
                if (session.State == WtsActive && HasUser(session.SessionId))
                    return true;
            }
            return false;
        }
        catch (Exception)
        {
            return true;
        }
        finally
        {
            if (sessions != IntPtr.Zero)
                WTSFreeMemory(sessions);
        }
    }

    private static bool HasUser(uint sessionId)
    {
        nint buffer = IntPtr.Zero;
        try
        {
            if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WtsUserName, out buffer, out _))
                return false;
            return !string.IsNullOrWhiteSpace(Marshal.PtrToStringUni(buffer));
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
                WTSFreeMemory(buffer);
        }
    }

    private struct SessionInfo
    {
        public uint SessionId;
        public nint WinStationName;
        public int State;
    }
}
