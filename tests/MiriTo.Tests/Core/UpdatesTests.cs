using MiriTo.Core.Licensing;

namespace MiriTo.Tests.Core;

public class UpdatesTests {
    [Fact]
    public void Updates_cover_releases_up_to_and_including_the_last_day() {
        var until = new DateTimeOffset(2026, 6, 30, 23, 0, 0, TimeSpan.Zero);
        Assert.True(UpdatesPeriod.Covers(until, new DateOnly(2026, 6, 30)));
        Assert.False(UpdatesPeriod.Covers(until, new DateOnly(2026, 7, 1)));
        Assert.True(UpdatesPeriod.Covers(null, new DateOnly(2030, 1, 1)));
    }
}
