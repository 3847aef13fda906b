using MiriTo.Core.Util;

namespace MiriTo.Tests.Core;

public class UtilTests {
    [Fact]
    public void Safe_file_names_are_the_same_on_every_os() {
        // ':' and '\' are legal in a Linux name but not a Windows one; both must go everywhere.
        Assert.Equal("a_b_c_d_e", Paths.SafeFileName("a:b\\c/d*e"));
        Assert.Equal("_", Paths.SafeFileName(".."));
        Assert.Equal("_", Paths.SafeFileName(""));
    }

    [Fact]
    public void Tools_are_found_without_an_exe_suffix_off_windows() {
        if (OperatingSystem.IsWindows()) return;
        Assert.EndsWith("/sh", ProcessRunner.ResolveTool(null, "sh"));
    }
}
