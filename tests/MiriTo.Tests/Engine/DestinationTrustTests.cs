using MiriTo.Contracts;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Destinations.OAuth;
using MiriTo.Engine.Security;

namespace MiriTo.Tests.Engine;

/// <summary>These swap the process-wide KnownHosts.Current, so nothing else runs beside them.</summary>
[CollectionDefinition(nameof(KnownHostsCollection), DisableParallelization = true)]
public sealed class KnownHostsCollection;

/// <summary>
/// What a destination is trusted to be: a server that stops offering TLS is refused, and a withdrawn
/// cloud sign-in is refused with what to do (a changed certificate or host key: DestinationJobTests). Against the stand-ins tests/run.sh starts (README, "Stand-ins").
/// </summary>
[Collection(nameof(KnownHostsCollection))]
public sealed class DestinationTrustTests : IDisposable
{
    private readonly KnownHosts _before = KnownHosts.Current;

    public void Dispose() => KnownHosts.Current = _before;

    private static string StandIn(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"{variable} is not set: run tests/run.sh, which starts the stand-in and sets it.");

    private static DestinationDto Ftp(string variable, string login) =>
        new() { Kind = DestinationKind.Ftp, Target = $"{StandIn(variable)}/{Guid.NewGuid():N}", Secondary = login };

    [Fact]
    public async Task ServerThatStopsOfferingTlsIsRefused()
    {
        var dto = Ftp("MIRITO_TEST_FTP", "backup:mirito-ftp");
        KnownHosts.Current = new KnownHosts(new MemoryKnownHostStore());
        await KnownHosts.Current.RememberTlsAsync(FtpDestination.IdentityEndpoint(dto)!);

        var result = await DestinationProbe.RunAsync(dto, null, default);
        Assert.False(result.Success);
        Assert.True(result.IdentityChanged);
        Assert.Contains("did not offer", result.Message);
    }

    [Fact]
    public async Task WithdrawnCloudSignInIsRefusedWithWhatToDo()
    {
        StandIn("MIRITO_CLOUD_API");
        var dto = new DestinationDto { Kind = DestinationKind.Box, Target = "/MiriTo" };
        var result = await DestinationProbe.RunAsync(dto, new CloudCredential { ClientId = "app", RefreshToken = "revoked" }.ToJson(), default);
        Assert.False(result.Success);
        Assert.Equal("Connect", Assert.Single(result.Steps).Name);
        Assert.Contains("Sign in again", result.Remedy);
    }
}
