namespace MiriTo.Core.Util;

/// <summary>An external tool's exit code and captured output.</summary>
public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Only exit code 0 counts as success. Tools that return non-zero for warnings are reported as
    /// failures.
    /// </summary>
    public bool Success => ExitCode == 0;
}
