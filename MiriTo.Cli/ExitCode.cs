/*
 * Named integer exit codes from 0 to 9, one per outcome, so the binary's callers get fixed values
 * to return and test against.
 */
namespace MiriTo.Cli;

/// <summary>Exit codes the whole <c>brarevel</c> binary meets.</summary>
public static class ExitCode
{
    public const int Ok = 0;
    public const int Usage = 1;
    public const int Unavailable = 2;
    public const int NotFound = 3;
    public const int Refused = 4;
    public const int Failed = 5;
    public const int Warning = 6;
    public const int Cancelled = 7;
    public const int TimedOut = 8;
    public const int InternalError = 9;
}
