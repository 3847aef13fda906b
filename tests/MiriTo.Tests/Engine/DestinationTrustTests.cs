using MiriTo.Contracts;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Destinations.OAuth;
using MiriTo.Engine.Security;

namespace MiriTo.Tests.Engine;

/// <summary>These swap the process-wide KnownHosts.Current, so nothing else runs beside them.</summary>
[CollectionDefinition(nameof(KnownHostsCollection), DisableParallelization = true)]
public sealed class KnownHostsCollection;

/// <summary>
/// What a destination is trusted to be: a changed FTPS certificate or SSH host key and a server that
/// stops offering TLS are refused until trusted again, and a withdrawn cloud sign-in is refused with
/// what to do. Against the stand-ins tests/run.sh starts (README, "Stand-ins").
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

    [Theory]
    [InlineData("MIRITO_TEST_FTPS", "backup:mirito-ftp")]
    [InlineData("MIRITO_TEST_SFTP", "mirito-sftp:mirito-sftp")]
    public async Task ChangedServerIdentityIsRefusedUntilTrusted(string variable, string login)
    {
        var dto = Ftp(variable, login);
        var endpoint = FtpDestination.IdentityEndpoint(dto)!;

        // First use: trusted and pinned, and the pinned identity passes again.
        KnownHosts.Current = new KnownHosts(new MemoryKnownHostStore());
        Assert.True((await DestinationProbe.RunAsync(dto, null, default)).Success);
        Assert.True((await DestinationProbe.RunAsync(dto, null, default)).Success);

        // Another identity pinned where this one is now: refused, and reported as a change.
        var hosts = new KnownHosts(new MemoryKnownHostStore());
        KnownHosts.Current = hosts;
        if (variable == "MIRITO_TEST_FTPS") await hosts.RememberCertificateAsync(endpoint, "00112233");
        else await hosts.RememberHostKeyAsync(endpoint, "ssh-ed25519 SHA256:someone-else");
        var refused = await DestinationProbe.RunAsync(dto, null, default);
        Assert.False(refused.Success);
        Assert.True(refused.IdentityChanged);

        // What saving with TrustNewIdentity does: the pin is forgotten, and the next test pins anew.
        await hosts.ForgetAsync(endpoint);
        Assert.True((await DestinationProbe.RunAsync(dto, null, default)).Success);
    }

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
