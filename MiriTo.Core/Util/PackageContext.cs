/*
 * Detects whether the process has package identity by calling GetCurrentPackageFullName, and
 * derives from that the edition name and whether machine-wide state may be written. The lookup
 * runs once, lazily, and every property returns its cached answer. Any answer other than a
 * successful read counts as unpackaged.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MiriTo.Core.Util;

/// <summary>Whether this process runs from an installed app package, and what that means for the edition.</summary>
public static class PackageContext
{
    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    private static readonly Lazy<string?> PackageName = new(ReadPackageFullName);

    public static bool IsPackaged => PackageName.Value is not null;

    public static string? PackageFullName => PackageName.Value;

    public static string EditionName => IsPackaged ? "Workstation edition" : "Team edition";

    /// <summary>A packaged app may not write machine-wide state.</summary>
    public static bool CanWriteMachineState => !IsPackaged;

    private static string? ReadPackageFullName()
    {
        try
        {
            var length = 0;
            // A first call with zero length and no buffer only asks for the size. With no package
            // it returns APPMODEL_ERROR_NO_PACKAGE. With a package it returns
            // ERROR_INSUFFICIENT_BUFFER and sets length to the characters needed, including the
            // terminating null.
            var result = GetCurrentPackageFullName(ref length, null);
            if (result == AppModelErrorNoPackage)
                return null;
            if (result != ErrorInsufficientBuffer || length <= 0)
                return null;

            var name = new StringBuilder(length);
            return GetCurrentPackageFullName(ref length, name) == 0 ? name.ToString() : null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }
}
