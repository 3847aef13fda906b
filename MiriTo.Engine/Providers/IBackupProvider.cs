using MiriTo.Contracts;

namespace MiriTo.Engine.Providers;

/// <summary>
/// One database engine: how a connection is tested, and how a database is backed up, checked,
/// restored and dropped. The pipeline, restores, drills and connection tests reach every engine
/// through this, as <see cref="ProviderFactory.Create"/> hands it out.
/// </summary>
public interface IBackupProvider
{
    DbEngine Engine { get; }

    /// <summary>Whether the engine can take <paramref name="kind"/>; a kind it cannot take runs as a full backup.</summary>
    bool Supports(BackupKind kind);

    /// <summary>Connects, names the server and lists its databases. Throws when it cannot connect.</summary>
    Task<TestConnectionResultDto> TestConnectionAsync(ConnectionDto c, string password, CancellationToken ct);

    Task<BackupOutput> BackupAsync(BackupContext ctx, CancellationToken ct);

    Task RestoreAsync(RestoreContext ctx, CancellationToken ct);

    /// <summary>Checks a backup file as the engine can; a file that is not a usable backup is Failed.</summary>
    Task<(VerificationResult, string)> VerifyBackupFileAsync(
        ConnectionDto connection, string password, string localFile, Action<LogLevel, string> log, CancellationToken ct);

    /// <summary>Does nothing when the database does not exist.</summary>
    Task DropDatabaseAsync(ConnectionDto connection, string password, string databaseName, CancellationToken ct);
}
