using MiriTo.Contracts;
using MiriTo.Core.Archive;
using MiriTo.Engine.Destinations;

namespace MiriTo.Engine.Recovery;

/// <summary>
/// Recovers the index of a destination MiriTo no longer knows.
/// <para>
/// The <c>.zip</c> name — database, kind, taken-at — is what makes this
/// possible: the catalogue is rebuilt from the file names alone.
/// </para>
/// </summary>
public static class ArchiveDiscovery
{
   /// <summary>How deep the walk goes. Deep enough for any date-subfoldered layout.</summary>
   public const int SearchDepth = 8;

   /// <summary>
   /// Lists the files async — the only part that touches the network — and
   /// hands them to <see cref="Recognise"/>, which is pure.
   /// </summary>
   public static async Task<FindArchivesResult> FindAsync
   (
      IListableDestination destination,
      JobDto               job,
      IReadOnlyList<ArtifactDto> catalogued,
      CancellationToken    ct
   )
      => Recognise( await destination.ListTreeAsync( SearchDepth, ct ).ConfigureAwait(false), job, catalogued );

   /// <summary>Turns a raw file listing into the archives this machine can read.</summary>
   public static FindArchivesResult Recognise
   (
      IReadOnlyList<RemoteFile>  files,
      JobDto                     job,
      IReadOnlyList<ArtifactDto> catalogued
   )
   {
      // Known paths are normalised the same way as listed files so separators and leading slashes
      // do not stop a catalogued archive from matching.
      HashSet<string> known = new( catalogued.Select( a => Normalise( a.RemotePath ) ), StringComparer.OrdinalIgnoreCase );

      /* Maps each job database's file-safe name back to its own spelling,
         so a file whose database is one this job backs up resolves to the
         job's exact capitalisation. */
      Dictionary<string, string> jobDatabases = new( StringComparer.OrdinalIgnoreCase );
      foreach( string database in job.Databases )
         jobDatabases.TryAdd( MiriTo.Core.Util.Paths.SafeFileName( database ), database );

      FindArchivesResult result = new();

      foreach( RemoteFile file in files )
      {
         string remote = Normalise( file.Path );
         // Anything not ending in .zip is skipped silently and is not counted as unrecognised.
         if( !remote.EndsWith( ".zip", StringComparison.OrdinalIgnoreCase ) ) continue;

         /* Files under _mirito/ are the tool's own metadata, never archives. */
         if( remote.StartsWith( "_mirito/", StringComparison.OrdinalIgnoreCase ) ) continue;

         ArchiveName? name = ArchiveName.Parse( remote );
         // Only .zip names that ArchiveName rejects increase the Unrecognised count.
         if( name is null ) { result.Unrecognised++; continue; }

         // A file for a database the job does not back up is still listed, with MatchesJob false
         // and its spelling taken from the file name.
         bool matches = jobDatabases.TryGetValue( name.Database, out string? exact );
         result.Archives.Add( new FoundArchiveDto
         {
            RemotePath        = remote,
            FileDatabase      = name.Database,
            DatabaseName      = exact ?? name.Database,
            MatchesJob        = matches,
            Kind              = KindOf( name.Kind ),
            TakenUtc          = DateTime.SpecifyKind( name.TakenAt, DateTimeKind.Local ).ToUniversalTime(),
            SizeBytes         = file.SizeBytes,
            AlreadyCatalogued = known.Contains( remote )
         });
      }

      // Results are ordered oldest first by taken time, whatever order the listing returned.
      result.Archives.Sort( ( a, b ) => a.TakenUtc.CompareTo( b.TakenUtc ) );
      return result;
   }

   /// <summary>
   /// Builds the catalogue row for one file the operator chose to take on.
   /// <para>
   /// The hash is left blank: the name + size is all discovery can vouch for.
   /// </para>
   /// </summary>
   public static ArtifactDto ToArtifact( FoundArchiveDto found, JobDto job, DestinationDto destination )
      => new()
      {
         Id               = Guid.NewGuid().ToString( "N" ),
         RunId            = "",
         JobId            = job.Id,
         DestinationId    = destination.Id,
         DestinationLabel = destination.DisplayName,
         DatabaseName     = found.DatabaseName,
         Kind             = found.Kind,
         RemotePath       = found.RemotePath,
         SizeBytes        = found.SizeBytes,
         Sha256           = "",
         CreatedUtc       = found.TakenUtc,
         Encrypted        = true
      };

   /// <summary>
   /// Any kind string other than "diff" or "log" is treated as a full backup.
   /// </summary>
   private static BackupKind KindOf( string kind ) => kind switch
   {
      "diff" => BackupKind.Differential,
      "log"  => BackupKind.TransactionLog,
      _      => BackupKind.Full
   };

   /// <summary>Forward slashes, no leading slash.</summary>
   private static string Normalise( string path ) => path.Replace( '\\', '/' ).TrimStart( '/' );
}
