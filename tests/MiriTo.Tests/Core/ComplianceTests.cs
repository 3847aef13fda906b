using MiriTo.Contracts;
using MiriTo.Core.Compliance;

namespace MiriTo.Tests.Core;

public class ComplianceTests {
    [Fact]
    public void The_report_shows_the_status_the_builder_found() {
        // No drill at all fails the restore-testing control; the report must say so, not "n/a".
        var pack = EvidenceBuilder.Build(Array.Empty<JobDto>(), Array.Empty<RunDto>(), Array.Empty<ArtifactDto>(),
            new DateTime(2026, 1, 31, 0, 0, 0, DateTimeKind.Utc), "host", "1.0");
        Assert.Contains(pack.Controls, c => c.Status == ControlStatus.Fail);
        Assert.Contains("<span class=\"pill notmet\">not met</span>", EvidenceRenderer.Render(pack));
    }
}
