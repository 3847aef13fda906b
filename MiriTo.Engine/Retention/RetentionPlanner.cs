using MiriTo.Contracts;

namespace MiriTo.Engine.Retention;

/// <summary>
/// Decides which stored backups become pruneable, after the job's policy
/// and every safety interlock are applied.
///
/// A backup is kept when it is:
///   1. among the newest <c>KeepLast</c> of its kind for its database;
///   2. claimed by a daily, weekly, monthly or yearly GFS slot (full backups only);
///   3. needed to restore a kept differential or log backup.
/// These interlocks override the rules above: an append-only destination,
/// a pinned backup, an immutability date still in the future, and the
/// <c>MinimumAgeDays</c> floor all keep the backup.
/// </summary>
public static class RetentionPlanner
{
   /// <summary>Plans every artifact of one destination, in one pass.</summary>
   public static List<RetentionDecision> Plan
   (
      IReadOnlyList<ArtifactDto> artifacts,
      RetentionDto policy,
      bool destinationIsAppendOnly,
      DateTime nowUtc
   )
   {
      List<RetentionDecision> decisions = new();
      // An empty listing returns an empty plan before any grouping, so no interlock reason is
      // produced for zero artifacts.
      if( artifacts.Count == 0 ) return decisions;

      List<ArtifactDto> newestFirst =
         artifacts.OrderByDescending( a => a.CreatedUtc ).ToList();

      /* --- 1+2: the everyday keep-last window, per database -------------
         The newest N of each backup kind is always kept.                   */

      HashSet<string> keep = new( StringComparer.Ordinal );
      Dictionary<string, string> reasons = new( StringComparer.Ordinal );

      foreach( IGrouping<BackupKind, ArtifactDto> db in
               newestFirst.GroupBy( a => a.DatabaseName, StringComparer.OrdinalIgnoreCase )
                          .SelectMany( database => database.GroupBy( a => a.Kind ) ) )
      {
         int rank = 0;
         foreach( ArtifactDto artifact in db.OrderByDescending( a => a.CreatedUtc ) )
         {
            // A KeepLast of zero or less still keeps one per kind, because Math.Max floors the
            // window at 1; the message still prints the raw policy value.
            if( rank++ >= Math.Max( 1, policy.KeepLast ) ) break;
            Reason( artifact, $"within the newest {policy.KeepLast} {Plural( artifact.Kind )}" );
         }
      }

      /* --- 3: the GFS ladder (full backups only) ------------------------
         Keep the newest full backup for every day, then every week, then
         every month, then every year — a grandfather-father-son set. Each
         slot claims one full backup, and the slot it claims keeps that
         backup.                                                            */

      if( policy.GfsEnabled )
      {
         foreach( IGrouping<string, ArtifactDto> db in
                  newestFirst.GroupBy( a => a.DatabaseName, StringComparer.OrdinalIgnoreCase ) )
         {
            List<ArtifactDto> fulls = db.Where( a => a.Kind == BackupKind.Full )
                                        .OrderByDescending( a => a.CreatedUtc ).ToList();

            // Buckets use local time, so a full at 23:30 UTC may fall into the next local day,
            // week, month or year.
            KeepNewestPerBucket( fulls, policy.KeepDaily,   a => a.CreatedUtc.ToLocalTime().Date.ToString( "yyyy-MM-dd" ), "daily GFS slot",   Reason );
            KeepNewestPerBucket( fulls, policy.KeepWeekly,  a => WeekKey( a.CreatedUtc.ToLocalTime() ),                    "weekly GFS slot",  Reason );
            KeepNewestPerBucket( fulls, policy.KeepMonthly, a => a.CreatedUtc.ToLocalTime().ToString( "yyyy-MM" ),         "monthly GFS slot", Reason );
            KeepNewestPerBucket( fulls, policy.KeepYearly,  a => a.CreatedUtc.ToLocalTime().ToString( "yyyy" ),            "yearly GFS slot",  Reason );
         }
      }

      // The first rule to claim an artifact sets its reason, since later calls see keep.Add return
      // false; keep-last therefore outranks GFS, and GFS outranks dependency.
      void Reason( ArtifactDto artifact, string why ) { if( keep.Add( artifact.Id ) ) reasons[ artifact.Id ] = why; }

      /* --- 4: dependency safety -----------------------------------------
         Walk every retained differential and log backup and keep what it
         needs to restore: the newest full taken before it and, for a log
         backup, the newest differential since that full plus every log
         backup between that base and itself.                               */

      foreach( ArtifactDto artifact in newestFirst.Where( a => keep.Contains( a.Id ) && a.Kind != BackupKind.Full ).ToList() )
      {
         // Dependencies are only added to keep and never re-walked, so a differential kept solely
         // as a dependency does not pull in further items beyond what its log already drew in.
         foreach( ArtifactDto dependency in Dependencies( newestFirst, artifact ) )
            Reason( dependency, $"needed to restore the {Describe( artifact.Kind )} from {artifact.CreatedUtc.ToLocalTime():g}" );
      }

      /* --- 5: the interlocks, which override everything above ----------- */

      foreach( ArtifactDto artifact in newestFirst )
      {
         // Interlock order decides the reported reason: append-only beats pinned, pinned beats
         // immutability, immutability beats the age floor.
         if( destinationIsAppendOnly )
         {
            decisions.Add( new RetentionDecision( artifact, true, "destination is append-only" ) );
            continue;
         }

         if( artifact.Pinned )
         {
            decisions.Add( new RetentionDecision( artifact, true,
               string.IsNullOrWhiteSpace( artifact.PinReason ) ? "pinned" : $"pinned — {artifact.PinReason}" ) );
            continue;
         }

         // An immutability date equal to nowUtc no longer protects the artifact; only a strictly
         // later date does.
         if( artifact.ImmutableUntilUtc is { } until && until > nowUtc )
         {
            decisions.Add( new RetentionDecision( artifact, true, $"immutable until {until.ToLocalTime():g}" ) );
            continue;
         }

         // Fractional days count, so with a 7-day floor a backup 6.9 days old is kept and one 7.0
         // days old falls through to the rules.
         if( policy.MinimumAgeDays > 0 && ( nowUtc - artifact.CreatedUtc ).TotalDays < policy.MinimumAgeDays )
         {
            decisions.Add( new RetentionDecision( artifact, true, $"younger than the {policy.MinimumAgeDays}-day floor" ) );
            continue;
         }

         // The reasons lookup cannot miss here, because every Id entered into keep was given a
         // reason in the same call.
         decisions.Add( keep.Contains( artifact.Id )
            ? new RetentionDecision( artifact, true, reasons[ artifact.Id ] )
            : new RetentionDecision( artifact, false, "outside every retention rule" ) );
      }

      return decisions;
   }

   /// <summary>
   /// Keeps at most one (the newest) full backup per bucket, and only the first
   /// <paramref name="howMany"/> distinct buckets as they come walking newest
   /// first.
   /// </summary>
   private static void KeepNewestPerBucket
   (
      IReadOnlyList<ArtifactDto> fulls,
      int howMany,
      Func<ArtifactDto, string> bucketOf,
      string reason,
      Action<ArtifactDto, string> keep
   )
   {
      if( howMany <= 0 ) return;

      HashSet<string> claimed = new( StringComparer.Ordinal );
      foreach( ArtifactDto full in fulls )
      {
         string bucket = bucketOf( full );
         // Walking newest first means the first full seen in a bucket is its newest, so later ones
         // in that bucket are skipped.
         if( !claimed.Add( bucket ) ) continue;      // that day/week is already represented

         keep( full, reason );
         // Counting claimed buckets rather than backups, KeepWeekly 4 keeps one full for each of
         // the four most recent weeks that have any full.
         if( claimed.Count >= howMany ) return;
      }
   }

   /// <summary>Year-week key for the weekly GFS slot.</summary>
   private static string WeekKey( DateTime local )
   {
      // FirstFourDayWeek with Monday start approximates ISO weeks, but the key pairs it with the
      // calendar year, so a late-December date in week 1 gets the earlier year's label.
      int week = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear
         ( local, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday );
      return $"{local.Year}-W{week:00}";
   }

   /// <summary>
   /// The artifacts a retained backup cannot be restored without.
   ///
   /// A differential restores as <c>full + this diff</c>; a log backup restores
   /// as <c>the newest full before it + the newest diff since that full + every
   /// log taken after that base and before the log + the log</c>.
   ///
   /// A full backup depends on nothing.
   /// </summary>
   private static IEnumerable<ArtifactDto> Dependencies( IReadOnlyList<ArtifactDto> all, ArtifactDto artifact )
   {
      List<ArtifactDto> sameDb = all.Where
         ( a => string.Equals( a.DatabaseName, artifact.DatabaseName, StringComparison.OrdinalIgnoreCase ) )
         .OrderBy( a => a.CreatedUtc ).ToList();

      // The comparison is inclusive, so a full sharing a timestamp with the dependent backup is
      // still taken as its base.
      ArtifactDto? full = sameDb.LastOrDefault( a => a.Kind == BackupKind.Full && a.CreatedUtc <= artifact.CreatedUtc );
      if( full is not null ) yield return full;

      if( artifact.Kind != BackupKind.TransactionLog ) yield break;

      ArtifactDto? log = sameDb.LastOrDefault
         ( a => a.Kind == BackupKind.Differential && a.CreatedUtc <= artifact.CreatedUtc
             && ( full is null || a.CreatedUtc >= full.CreatedUtc ) );
      // The variable named log holds the differential base, not a log backup.
      if( log is not null ) yield return log;

      // With neither a full nor a differential, the floor is DateTime.MinValue and every earlier
      // log of the database is kept.
      DateTime floor = log?.CreatedUtc ?? full?.CreatedUtc ?? DateTime.MinValue;
      foreach( ArtifactDto dependency in sameDb.Where
           ( a => a.Kind == BackupKind.TransactionLog && a.CreatedUtc > floor && a.CreatedUtc < artifact.CreatedUtc ) )
         yield return dependency;
   }

   private static string Plural( BackupKind kind ) => kind switch
   {
      BackupKind.Differential => "differentials",
      BackupKind.TransactionLog => "log backups",
      _               => "full backups"
   };

   private static string Describe( BackupKind kind ) => kind switch
   {
      BackupKind.Differential => "differential",
      BackupKind.TransactionLog => "log backup",
      _               => "full backup"
   };
}
