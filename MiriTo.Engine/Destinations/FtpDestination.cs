using System.Net.Security;
using System.Security.Cryptography;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using MiriTo.Contracts;
using MiriTo.Core.Security;
using MiriTo.Engine.Security;
using Renci.SshNet;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// FTP and SFTP as backup destinations, sitting on <see cref="FluentFTP.AsyncFtpClient"/> and
/// <see cref="Renci.SshNet"/>.
///
/// The one thing this class must not get wrong is the upload. It never writes straight to the final
/// name of a backup: it writes a <c>.part</c> file, then renames it into place once the transfer has
/// completed. An upload that was killed halfway through therefore never leaves a half-written backup
/// behind under the final name; it leaves a <c>.part</c> file.
///
/// The SFTP client is synchronous at heart, so its blocking calls run on the thread pool with the
/// cancellation token checked between chunks.
/// </summary>
public sealed class FtpDestination : IBackupDestination, IAsyncDisposable, IListableDestination
{
  private readonly DestinationDto _config;
  private readonly string? _secret;
  private Uri _uri = null!;
  private string _basePath;

  private AsyncFtpClient? _ftp;
  private SftpClient? _sftp;
  private IdentityDecision? _decision;
  private string? _acceptedThumbprint;

  public FtpDestination(DestinationDto config, string? secret)
  {
    _config = config;
    _secret = secret;
    _basePath = "/";
  }

  public DestinationKind Kind => DestinationKind.Ftp;
  public bool SupportsImmutability => false;

  public string Describe() => CredentialRedaction.Redact(_config.Target);

  private bool IsSftp => _uri.Scheme.Equals("sftp", StringComparison.OrdinalIgnoreCase);

  /// <summary>Why, if at all, the endpoint could not be verified - for the run log.</summary>
  public string? ConnectionWarning { get; private set; }

  /// <summary>The endpoint a trusted host key is filed under, or null for a destination that is malformed.</summary>
  public static string? IdentityEndpoint(DestinationDto destination)
  {
    if (!Uri.TryCreate(Normalise(destination.Target), UriKind.Absolute, out var uri))
    {
      return null;
    }

    var sftp = uri.Scheme.Equals("sftp", StringComparison.OrdinalIgnoreCase);
    var ftps = uri.Scheme.Equals("ftps", StringComparison.OrdinalIgnoreCase);
    // These default ports must match the ones ConnectAsync uses, or a stored identity would be
    // filed under an endpoint that is never checked.
    return KnownHosts.Endpoint(uri.Host, uri.IsDefaultPort ? (sftp ? 22 : ftps ? 990 : 21) : uri.Port);
  }

  private static string Normalise(string target)
  {
    var trimmed = target.Trim();
    return trimmed.Contains("://", StringComparison.Ordinal) ? trimmed : "ftp://" + trimmed;
  }

  public async Task ConnectAsync(CancellationToken ct)
  {
    _uri = new Uri(Normalise(_config.Target));
    // An empty or root path means the remote root, so relative paths are later joined onto "/".
    _basePath = string.IsNullOrWhiteSpace(_uri.AbsolutePath) || _uri.AbsolutePath == "/"
      ? "/"
      : _uri.AbsolutePath;

    if (!IsSftp)
    {
      ConnectionWarning =
        "FTP sends the backup unencrypted.  Data at rest stays encrypted, but use sftp:// (or "
        + "ftps://) so it is not also recoverable from the wire.";
    }

    var credentials = SplitCredentials();
    var hosts = KnownHosts.Current;

    if (IsSftp)
    {
      var port = _uri.IsDefaultPort ? 22 : _uri.Port;
      var endpoint = KnownHosts.Endpoint(_uri.Host, port);

      var connection = new ConnectionInfo(
        _uri.Host,
        port,
        string.IsNullOrEmpty(credentials.User) ? "backup" : credentials.User,
        new PasswordAuthenticationMethod(
          string.IsNullOrEmpty(credentials.User) ? "backup" : credentials.User,
          credentials.Password));

      _sftp = new SftpClient(connection);
      _sftp.HostKeyReceived += (_, e) =>
      {
        // The identity is filed as "<key name> SHA256:<fingerprint>", so the same host with a key
        // of another algorithm counts as a different identity. Setting CanTrust to false makes
        // Connect fail.
        _decision = hosts.CheckHostKey(endpoint, $"{e.HostKeyName} SHA256:{e.FingerPrintSHA256}");
        e.CanTrust = _decision.Accepted;
      };

      // SSH.NET's Connect blocks, so it runs on the thread pool; the token only prevents it from
      // starting.
      try
      {
        await Task.Run(() => _sftp!.Connect(), ct).ConfigureAwait(false);
      }
      catch (Exception ex) when (_decision is { Accepted: false } refused)
      {
        throw new ServerIdentityChangedException(refused.Problem!, ex);
      }

      // Trust on first use: the key accepted the first time is what later connections must present.
      if (_decision?.PinToRecord is { } hostKey)
      {
        await hosts.RememberHostKeyAsync(endpoint, hostKey, ct).ConfigureAwait(false);
      }

      return;
    }

    {
      var implicitTls = _uri.Scheme.Equals("ftps", StringComparison.OrdinalIgnoreCase);
      var port = _uri.IsDefaultPort ? (implicitTls ? 990 : 21) : _uri.Port;
      var endpoint = KnownHosts.Endpoint(_uri.Host, port);
      // Plain ftp:// takes TLS when the server offers it; once TLS has been seen at an endpoint,
      // it is required there from then on.
      var requireTls = hosts.RequiresTls(endpoint);

      // FluentFTP validates the control connection's certificate before it returns, so the remote
      // certificate has to be checked inside the callback - trusting it once the client is
      // assigned is checking it afterwards, when the data has already flowed to an untested host.
      _ftp = new AsyncFtpClient(_uri.Host, credentials.User, credentials.Password, port);
      _ftp.Config.EncryptionMode = implicitTls ? FtpEncryptionMode.Implicit
        : requireTls ? FtpEncryptionMode.Explicit : FtpEncryptionMode.Auto;
      // With this off, the ValidateCertificate handler below is what accepts or rejects each
      // certificate.
      _ftp.Config.ValidateAnyCertificate = false;
      _ftp.ValidateCertificate += (_, e) => ValidateCertificate(hosts, endpoint, e);

      try
      {
        await _ftp.Connect(ct).ConfigureAwait(false);
      }
      catch (Exception ex) when (_decision is { Accepted: false } refused)
      {
        throw new ServerIdentityChangedException(refused.Problem!, ex);
      }
      catch (FluentFTP.Exceptions.FtpSecurityNotAvailableException ex) when (requireTls && !implicitTls)
      {
        throw new ServerIdentityChangedException(KnownHosts.DowngradeMessage(endpoint), ex);
      }

      if (_ftp.IsEncrypted)
      {
        ConnectionWarning = null;
        if (_decision?.PinToRecord is { } pin)
        {
          await hosts.RememberCertificateAsync(endpoint, pin, ct).ConfigureAwait(false);
        }

        if (!requireTls)
        {
          await hosts.RememberTlsAsync(endpoint, ct).ConfigureAwait(false);
        }
      }
    }
  }

  /// <summary>
  /// Decide on the certificate FluentFTP is using right now, and remember what was accepted.
  ///
  /// FluentFTP can open more than one connection in a session - it validates the control
  /// connection and then raises the same event again for the one it uses for data - and the data
  /// connection can present a different certificate. Deciding only the first one would mean
  /// sending the archive over a connection nobody looked at. So a certificate that was already
  /// accepted this session is accepted again for as long as it is unchanged, and any other one
  /// goes through the known-certificate decision again.
  /// </summary>
  private void ValidateCertificate(KnownHosts hosts, string endpoint, FtpSslValidationEventArgs e)
  {
    // Without a certificate there is no thumbprint to compare against known identities, so the
    // connection is refused.
    if (e.Certificate is null)
    {
      e.Accept = false;
      return;
    }

    var thumbprint = e.Certificate.GetCertHashString(HashAlgorithmName.SHA256);
    // After the first acceptance, every later certificate in this session must carry the same
    // SHA-256 thumbprint; a different one is refused here outright, without a new
    // known-certificate decision.
    if (_acceptedThumbprint is not null)
    {
      e.Accept = string.Equals(_acceptedThumbprint, thumbprint, StringComparison.OrdinalIgnoreCase);
      return;
    }

    var decision = hosts.CheckCertificate(
      endpoint,
      thumbprint,
      e.PolicyErrors == SslPolicyErrors.None,
      e.PolicyErrors.ToString());
    _decision = decision;
    e.Accept = decision.Accepted;
    if (decision.Accepted)
    {
      _acceptedThumbprint = thumbprint;
    }
  }

  private (string? User, string? Password) SplitCredentials()
  {
    if (!string.IsNullOrEmpty(_uri.UserInfo))
    {
      // Only the first ':' separates user from password, so "u:p:q" gives user "u" and password
      // "p:q". Without a password in the URI, the stored secret is used.
      var parts = _uri.UserInfo.Split(':', 2);
      var user = Uri.UnescapeDataString(parts[0]);
      var password = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : _secret ?? "";
      return (user, password);
    }

    // The login travels in the destination entry, optionally as user:password; otherwise the
    // password comes from the store.
    var raw = _config.Secondary ?? "";
    // Unlike the URI form, this value is not unescaped; "u:p:q" again splits into "u" and "p:q".
    if (raw.Contains(':', StringComparison.Ordinal))
    {
      var parts = raw.Split(':', 2);
      return (parts[0], parts[1]);
    }

    return (raw, _secret ?? "");
  }

  public async Task<UploadResult> UploadAsync(
    string localFile, string remoteRelativePath, UploadOptions options, CancellationToken ct)
  {
    var remote = Combine(_basePath, remoteRelativePath);
    var temp = remote + ".part";
    var size = new FileInfo(localFile).Length;

    await using var source = new FileStream(
      localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 64, FileOptions.SequentialScan);
    await using var throttled = ThrottledStream.Wrap(source, options.ThrottleMbps, leaveOpen: true);

    if (IsSftp)
    {
      EnsureSftpDirectory(Parent(remote));
      await Task.Run(() =>
      {
        using var destination = _sftp!.Create(temp);
        CopyWithProgress(throttled, destination, options.Progress, ct);
      }, ct).ConfigureAwait(false);

      // Rename refuses to overwrite, so clear the way only once the .part is complete.
      if (_sftp!.Exists(remote))
      {
        _sftp.DeleteFile(remote);
      }

      _sftp.RenameFile(temp, remote);
    }
    else
    {
      await _ftp!.CreateDirectory(Parent(remote), ct).ConfigureAwait(false);

      var status = await _ftp.UploadStream(
        throttled,
        temp,
        FtpRemoteExists.Overwrite,
        createRemoteDir: true,
        progress: new Progress<FtpProgress>(p => options.Progress?.Report((long)(size * p.Progress / 100d))),
        token: ct).ConfigureAwait(false);

      // Only Failed is treated as an error; any other status goes on to the rename.
      if (status == FtpStatus.Failed)
      {
        throw new IOException($"FTP upload of {remoteRelativePath} failed.");
      }

      if (await _ftp.FileExists(remote, ct).ConfigureAwait(false))
      {
        await _ftp.DeleteFile(remote, ct).ConfigureAwait(false);
      }

      await _ftp.Rename(temp, remote, ct).ConfigureAwait(false);
    }

    // The reported size is the local file's length.
    return new UploadResult(remoteRelativePath, size, null);
  }

  public async Task DownloadAsync(
    string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
  {
    var remote = Combine(_basePath, remotePath);
    Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);

    // FileMode.Create truncates any existing local file before the download writes to it.
    await using var target = new FileStream(
      localFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 64);

    if (IsSftp)
    {
      await Task.Run(() =>
      {
        using var source = _sftp!.OpenRead(remote);
        CopyWithProgress(source, target, progress, ct);
      }, ct).ConfigureAwait(false);
      return;
    }

    var ok = await _ftp!.DownloadStream(
      target,
      remote,
      token: ct,
      progress: new Progress<FtpProgress>(p => progress?.Report(p.TransferredBytes))).ConfigureAwait(false);

    if (!ok)
    {
      throw new IOException($"FTP download of {remotePath} failed.");
    }
  }

  public async Task DeleteAsync(string remotePath, CancellationToken ct)
  {
    var remote = Combine(_basePath, remotePath);
    if (IsSftp)
    {
      await Task.Run(() =>
      {
        if (_sftp!.Exists(remote))
        {
          _sftp.DeleteFile(remote);
        }
      }, ct).ConfigureAwait(false);
      return;
    }

    if (await _ftp!.FileExists(remote, ct).ConfigureAwait(false))
    {
      await _ftp.DeleteFile(remote, ct).ConfigureAwait(false);
    }
  }

  public async Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
  {
    var remote = Combine(_basePath, remotePath);
    return IsSftp
      ? await Task.Run(() => _sftp!.Exists(remote), ct).ConfigureAwait(false)
      : await _ftp!.FileExists(remote, ct).ConfigureAwait(false);
  }

  public async Task<IReadOnlyList<RemoteFile>> ListAsync(string remoteFolder, CancellationToken ct)
  {
    var remote = Combine(_basePath, remoteFolder.TrimEnd('/'));

    if (IsSftp)
    {
      return await Task.Run<IReadOnlyList<RemoteFile>>(() =>
      {
        // A missing folder yields an empty list rather than an error.
        if (!_sftp!.Exists(remote))
        {
          return Array.Empty<RemoteFile>();
        }

        var files = new List<RemoteFile>();
        files.AddRange(_sftp.ListDirectory(remote)
          .Where(f => f.IsRegularFile)
          .Select(f => new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc)));
        return files;
      }, ct).ConfigureAwait(false);
    }

    // As on SFTP, a missing folder yields an empty list.
    if (!await _ftp!.DirectoryExists(remote, ct).ConfigureAwait(false))
    {
      return Array.Empty<RemoteFile>();
    }

    var items = await _ftp.GetListing(remote, ct).ConfigureAwait(false);
    var result = new List<RemoteFile>();
    result.AddRange(items
      .Where(item => item.Type == FtpObjectType.File)
      .Select(item => new RemoteFile(item.Name, item.Size, item.Modified.ToUniversalTime())));
    return result;
  }

  public async Task<IReadOnlyList<RemoteFile>> ListTreeAsync(int maxDepth, CancellationToken ct)
  {
    var files = new List<RemoteFile>();
    // Breadth-first walk with the base folder at depth 0. Directories are entered only while depth
    // < maxDepth, so maxDepth 0 lists just the base folder's files, and 1 adds its direct
    // subfolders.
    var pending = new Queue<(string Relative, int Depth)>();
    pending.Enqueue(("", 0));

    while (pending.Count > 0)
    {
      ct.ThrowIfCancellationRequested();
      var (relative, depth) = pending.Dequeue();
      var remote = Combine(_basePath, relative);

      if (IsSftp)
      {
        var entries = await Task.Run(
          () => _sftp!.Exists(remote) ? _sftp.ListDirectory(remote).ToList() : [],
          ct).ConfigureAwait(false);

        foreach (var entry in entries)
        {
          // Skipping these entries keeps the walk from re-queueing the current or parent folder
          // forever.
          if (entry.Name is "." or "..")
          {
            continue;
          }

          // Names are kept relative to the base path, e.g. "daily/a.zip", not absolute.
          var childRelative = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;
          if (entry.IsDirectory)
          {
            if (depth < maxDepth)
            {
              pending.Enqueue((childRelative, depth + 1));
            }
          }
          else if (entry.IsRegularFile)
          {
            files.Add(new RemoteFile(childRelative, entry.Length, entry.LastWriteTimeUtc));
          }
        }
        continue;
      }

      if (!await _ftp!.DirectoryExists(remote, ct).ConfigureAwait(false))
      {
        continue;
      }

      foreach (var item in await _ftp.GetListing(remote, ct).ConfigureAwait(false))
      {
        if (item.Name is "." or "..")
        {
          continue;
        }

        var childRelative = relative.Length == 0 ? item.Name : relative + "/" + item.Name;
        if (item.Type == FtpObjectType.Directory)
        {
          if (depth < maxDepth)
          {
            pending.Enqueue((childRelative, depth + 1));
          }
        }
        else if (item.Type == FtpObjectType.File)
        {
          files.Add(new RemoteFile(childRelative, item.Size, item.Modified.ToUniversalTime()));
        }
      }
    }

    return files;
  }

  private void EnsureSftpDirectory(string path)
  {
    var built = "";
    // Each prefix is created in order from the root: "/a/b" checks "/a", then "/a/b".
    foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
    {
      built += "/" + part;
      if (!_sftp!.Exists(built))
      {
        _sftp.CreateDirectory(built);
      }
    }
  }

  private static void CopyWithProgress(
    Stream source, Stream target, IProgress<long>? progress, CancellationToken ct)
  {
    // Cancellation is checked after each 1 MiB read and before it is written, so a cancel stops
    // between chunks. Progress reports cumulative bytes.
    var buffer = new byte[1024 * 1024];
    long total = 0;
    int read;
    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
    {
      ct.ThrowIfCancellationRequested();
      target.Write(buffer, 0, read);
      total += read;
      progress?.Report(total);
    }

    // Pushes any buffered bytes to the target before the caller disposes it.
    target.Flush();
  }

  /// <summary>
  /// Example: "/backups/" and "/daily/a.zip" give "/backups/daily/a.zip".
  /// </summary>
  private static string Combine(string basePath, string relative) =>
    (basePath.TrimEnd('/') + "/" + relative.TrimStart('/')).Replace("//", "/");

  private static string Parent(string path)
  {
    var index = path.LastIndexOf('/');
    // "/a/b.zip" gives "/a"; a file directly under the root, or a path without '/', gives "/".
    return index > 0 ? path[..index] : "/";
  }

  public async ValueTask DisposeAsync()
  {
    if (_ftp is not null)
    {
      await _ftp.Disconnect().ConfigureAwait(false);
      _ftp.Dispose();
    }

    if (_sftp is not null)
    {
      // Disconnect is called only on a live session; Dispose runs either way.
      if (_sftp.IsConnected)
      {
        _sftp.Disconnect();
      }

      _sftp.Dispose();
    }
  }
}
