/*
 * Drives file-set jobs end to end against a generated folder tree, mostly through a started agent
 * process, sometimes through one in-process agent core and its request dispatcher. Tests build a
 * tree with MakeSet, save a job made by FileJob, start runs and poll them to completion with
 * RunAsync, then check files, listings, history or refusals. Tests using the in-process core share
 * one lazily created instance, so each saves its job through InProcessJobAsync, which deletes the
 * job afterwards to free the single file set. Archive, mirror, restore, import, estimate and drill
 * paths are each exercised against the same seven-file tree.
 */
using MiriTo.Contracts;
using MiriTo.Engine.Pipeline;

namespace MiriTo.Tests.Agent;

// File-set jobs through the agent's pipe, on a set the test makes, with a local folder destination.
public class FileSetJobTests
{
    // Nested folders, a file of a few MB, names with spaces and non-ASCII; the relative paths and contents.
    static Dictionary<string, byte[]> MakeSet(string root)
    {
        // A 3 MB buffer is large enough to be more than a trivial entry; the fixed seed makes its
        // random bytes the same on every run.
        var big = new byte[3 * 1024 * 1024];
        new Random(16).NextBytes(big);
        var files = new Dictionary<string, byte[]>
        {
            ["readme.txt"] = "top"u8.ToArray(),
            ["Année 2024/notes café.txt"] = "première"u8.ToArray(),
            ["Année 2024/Q1 report/data set.bin"] = big,
            ["Année 2024/Q1 report/日本語 メモ.txt"] = "こんにちは"u8.ToArray(),
            ["deep/a/b/c/leaf.txt"] = "leaf"u8.ToArray(),
            ["deep/.hidden settings"] = "dot"u8.ToArray(),
            ["deep/read only.txt"] = "locked"u8.ToArray(),
        };
        // Keys are relative paths with forward slashes; Path.Combine accepts them on every
        // platform, and each parent folder is created before its file is written.
        foreach (var (path, bytes) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, bytes);
        }
        // Applied only after every write, since a read-only file could not be written again; the
        // restore and mirror tests then have to copy this file across.
        File.SetAttributes(Path.Combine(root, "deep/read only.txt"), FileAttributes.ReadOnly);
        // The empty folder is not in the returned map, so file counts exclude it; the mirror test
        // checks for it on its own.
        Directory.CreateDirectory(Path.Combine(root, "empty folder"));
        return files;
    }

    /// <summary>
    /// Non-ASCII, and used as job name, file-set name, database name and the folder under each
    /// destination where the set's output lands.
    /// </summary>
    const string SetName = "Dossiers partagés";

    // Shadow copies stay on, as the console saves a set: there is no VSS here, and a run goes on without it.
    static JobDto FileJob(string source, string destination, FileBackupMethod method = FileBackupMethod.Archive) => new()
    {
        Name = SetName,
        Connection = new ConnectionDto { Engine = DbEngine.Files },
        Files = new FileSetDto { Name = SetName, Sources = [source], Method = method },
        Destinations = [new DestinationDto { Id = "folder", Kind = DestinationKind.LocalFolder, Target = destination }],
    };

    /// <summary>
    /// Starts a run with the given method, then re-reads it by id every 200 ms until it leaves
    /// Running. The assertion fails the test if three minutes pass, and the last read state is
    /// returned.
    /// </summary>
    static async Task<RunDto> RunAsync(AgentProcess agent, string method, object request)
    {
        var run = await agent.CallAsync<RunDto>(method, request);
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (run.Status == RunStatus.Running)
        {
            Assert.True(DateTime.UtcNow < deadline, $"{method} did not finish");
            await Task.Delay(200);
            run = await agent.CallAsync<RunDto>(IpcMethod.GetRun, new IdRequest { Id = run.Id });
        }
        return run;
    }

    /// <summary>
    /// Joined log text is passed as the assertion message, so a failed status check shows what the
    /// run logged.
    /// </summary>
    static string Log(RunDto run) => string.Join("\n", run.Log.Select(l => l.Text));

    [Fact]
    public async Task Estimate_counts_a_draft_and_save_refuses_a_mirror_source_inside_its_destination()
    {
        using var agent = AgentProcess.Start();
        var source = Path.Combine(agent.Root, "source");
        var files = MakeSet(source);

        // The same folder typed twice, once with the trailing separator a shell's completion adds, is one source.
        var draft = FileJob(source, Path.Combine(agent.Root, "backups"));
        // The draft now lists the same folder twice; it is sent to the estimate without being
        // saved.
        draft.Files.Sources.Add(source + Path.DirectorySeparatorChar);
        var estimate = await agent.CallAsync<FileEstimateDto>(IpcMethod.EstimateFiles, draft);
        // Counts equal one copy of the set, so the duplicate source adds nothing.
        Assert.Equal(files.Count, estimate.Files);
        Assert.Equal(files.Values.Sum(b => (long)b.Length), estimate.Bytes);
        // The tree has seven folders below the source (Année 2024, Q1 report, deep, a, b, c, empty
        // folder), so 8 matches them plus the source folder itself.
        Assert.Equal(8, estimate.Folders);
        Assert.Empty(estimate.Problems);

        // A raw connection returns the response with Ok and Error, so a refused save can be
        // inspected instead of deserialised.
        using var connection = agent.Connect();
        // The mirror writes to backups/SetName/<source folder name>, so a source under
        // backups/SetName would be copied into its own output.
        var inside = await connection.CallAsync(IpcMethod.SaveJob, FileJob(Path.Combine(agent.Root, "backups", SetName, "x"), Path.Combine(agent.Root, "backups"), FileBackupMethod.Mirror));
        Assert.False(inside.Ok);
        Assert.Contains("is inside the mirror's destination", inside.Error);
        var relative = await connection.CallAsync(IpcMethod.SaveJob, FileJob("source", Path.Combine(agent.Root, "backups")));
        Assert.False(relative.Ok);
        Assert.Contains("is not a full path", relative.Error);
        // Neither refused save left a job behind, and the estimate draft was never saved.
        Assert.Empty(await agent.CallAsync<List<JobDto>>(IpcMethod.ListJobs));
    }

    [Fact]
    public async Task Mirror_keeps_a_live_copy_with_replaced_files_in_its_recycle_folder()
    {
        using var agent = AgentProcess.Start();
        var source = Path.Combine(agent.Root, "source");
        var files = MakeSet(source);
        var backups = Path.Combine(agent.Root, "backups");
        // Saved as typed, with quotes and spaces: the set is normalised to what it means.
        var job = await agent.CallAsync<JobDto>(IpcMethod.SaveJob, FileJob($" \"{source}\" ", backups, FileBackupMethod.Mirror));
        // Quotes and surrounding spaces are stripped, leaving the bare full path.
        Assert.Equal([source], job.Files.Sources);
        // A file set shows up as one database named after the set.
        Assert.Equal([SetName], job.Databases);

        var first = await RunAsync(agent, IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
        Assert.True(first.Status == RunStatus.Succeeded, Log(first));
        // The mirror's copy sits under backups/SetName, in a folder named after the last segment
        // of the source path.
        var mirror = Path.Combine(backups, SetName, "source");
        foreach (var (path, bytes) in files)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(mirror, path)));
        Assert.True(Directory.Exists(Path.Combine(mirror, "empty folder")));

        // One file changed and one deleted, so the second run must replace one copy and remove
        // another.
        File.WriteAllText(Path.Combine(source, "Année 2024", "notes café.txt"), "seconde version");
        File.Delete(Path.Combine(source, "deep", "a", "b", "c", "leaf.txt"));
        var second = await RunAsync(agent, IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
        Assert.True(second.Status == RunStatus.Succeeded, Log(second));
        Assert.Equal("seconde version", File.ReadAllText(Path.Combine(mirror, "Année 2024", "notes café.txt")));
        Assert.False(File.Exists(Path.Combine(mirror, "deep", "a", "b", "c", "leaf.txt")));
        // Exactly one recycle subfolder exists after the second run, holding the copies it
        // replaced or removed under the same source-relative layout.
        var recycled = Assert.Single(Directory.GetDirectories(Path.Combine(backups, SetName, "_mirito-recycle")));
        Assert.Equal("première", File.ReadAllText(Path.Combine(recycled, "source", "Année 2024", "notes café.txt")));
        Assert.Equal("leaf", File.ReadAllText(Path.Combine(recycled, "source", "deep", "a", "b", "c", "leaf.txt")));
        // The run log names the recycle subfolder relative to the set's folder.
        Assert.Contains(Path.Combine("_mirito-recycle", Path.GetFileName(recycled)), Log(second));
    }

    // The agent as the console runs it in-process (InProcessAgent): one AgentCore and its dispatcher for this
    // test process. Solo keeps one file set, so each test here removes its job when it is done.
    static readonly Lazy<(MiriTo.Service.AgentCore Core, MiriTo.Service.Ipc.RequestDispatcher Dispatcher)> InProcess = new(() =>
    {
        // Created on first use and kept for the life of the test process, so every in-process test
        // shares this core and its stored jobs.
        var core = new MiriTo.Service.AgentCore();
        // The tuple's target type makes new(core) construct the RequestDispatcher around the core.
        return (core, new(core));
    });

    static async Task<T> DispatchAsync<T>(string method, object payload)
    {
        // Builds the same request a pipe client would send, asserts the response is Ok (showing
        // its error otherwise) and converts the payload to T.
        var response = await InProcess.Value.Dispatcher.DispatchAsync(AgentProcess.Connection.Request(method, payload), CancellationToken.None);
        Assert.True(response.Ok, response.Error);
        return IpcJson.FromElement<T>(response.Payload)!;
    }

    /// <summary>
    /// Saves the draft, hands the saved job to the test, and deletes it in the finally block even
    /// when the test fails; the delete response is not checked.
    /// </summary>
    static async Task InProcessJobAsync(JobDto draft, Func<JobDto, Task> test)
    {
        var job = await DispatchAsync<JobDto>(IpcMethod.SaveJob, draft);
        try { await test(job); }
        finally { await InProcess.Value.Dispatcher.DispatchAsync(AgentProcess.Connection.Request(IpcMethod.DeleteJob, new IdRequest { Id = job.Id }), CancellationToken.None); }
    }

    // The change check is a Server feature (a Solo agent mirrors without it), so the mirror is run with the check on.
    [Fact]
    public async Task A_mirror_run_the_change_check_alarms_on_is_held_until_artifacts_release_accepts_it()
    {
        var root = Directory.CreateTempSubdirectory("mirito-mirror-").FullName;
        var source = Path.Combine(root, "source");
        // Sixty files spread over three folders, twenty each, all with the same content.
        for (var i = 0; i < 60; i++)
        {
            Directory.CreateDirectory(Path.Combine(source, $"folder {i % 3}"));
            File.WriteAllText(Path.Combine(source, $"folder {i % 3}", $"file {i}.txt"), "original");
        }
        // The mirrored copy of folder 0/file 0.txt, which is among the files changed later.
        var mirrored = Path.Combine(root, "backups", SetName, "source", "folder 0", "file 0.txt");

        await InProcessJobAsync(FileJob(source, Path.Combine(root, "backups"), FileBackupMethod.Mirror), async job =>
        {
            // Calls the mirror engine directly with the change check on, one local-folder
            // destination, no-op callbacks and a fresh run id per call.
            Task<MiriTo.Engine.Files.FileMirror.Result> Mirror() => MiriTo.Engine.Files.FileMirror.RunAsync(job, null,
                [("folder", Path.Combine(root, "backups"))], [], long.MaxValue, checkChanges: true, (_, _) => { }, _ => { }, CancellationToken.None, Guid.NewGuid().ToString("N"));
            Task<int> Release() => DispatchAsync<int>(IpcMethod.ReleaseHolds, new ReleaseHoldsRequest { JobId = job.Id, DatabaseName = job.Files.Name });

            // A first mirror of an unchanged set is not held, so there is nothing to release and
            // the release count is 0.
            Assert.False((await Mirror()).Held);
            Assert.Equal(0, await Release());
            // Half the set (30 of 60 files) gets new content, for i from 0 to 29 across the three
            // folders.
            for (var i = 0; i < 30; i++)
                File.WriteAllText(Path.Combine(source, $"folder {i % 3}", $"file {i}.txt"), "encrypted!");
            var held = await Mirror();
            Assert.True(held.Held);
            // All 30 changed files are held back and the mirror still has the old content.
            Assert.Equal(30, held.HeldBack);
            Assert.Equal("original", File.ReadAllText(mirrored));
            // The hold persists: a further run stays held until it is released.
            Assert.True((await Mirror()).Held);

            // One hold is released for the job and set, after which the next run copies all 30
            // changes.
            Assert.Equal(1, await Release());
            var accepted = await Mirror();
            Assert.False(accepted.Held);
            Assert.Equal(30, accepted.Copied);
            Assert.Equal("encrypted!", File.ReadAllText(mirrored));
            // Once accepted, the changed content is the baseline, so the following run is not
            // held.
            Assert.False((await Mirror()).Held);
        });
    }

    // Drills are a Datacenter feature (drill.start is refused on Solo, below), so the drill runner is run as the agent wires it.
    [Fact]
    public async Task A_file_drill_restores_a_sample_and_records_its_result()
    {
        var root = Directory.CreateTempSubdirectory("mirito-drill-").FullName;
        var files = MakeSet(Path.Combine(root, "source"));
        await InProcessJobAsync(FileJob(Path.Combine(root, "source"), Path.Combine(root, "backups")), async job =>
        {
            var core = InProcess.Value.Core;
            // A manual full backup run on the shared core; GetActive returns null once the run is
            // no longer active.
            var backup = core.StartBackup(job, BackupKind.Full, [], manual: true);
            while (core.GetActive(backup.Run.Id) is not null) await Task.Delay(100);
            Assert.Equal(RunStatus.Succeeded, backup.Run.Status);

            // The drill gets its own progress object around a new run record for the job.
            var drill = new RunProgress(new RunDto { Id = Guid.NewGuid().ToString("N"), JobId = job.Id });
            var (result, message) = await core.DrillRunner.RunAsync(job, drill, CancellationToken.None);
            Assert.True(result == VerificationResult.Passed, message);
            // The drill's message reports all seven files of the set.
            Assert.Contains($"{files.Count} files", message);
            // Exactly one drill is recorded for the job, with the set name as its database name.
            var recorded = Assert.Single(core.Drills.ForJob(job.Id));
            Assert.Equal((VerificationResult.Passed, SetName), (recorded.Result, recorded.DatabaseName));
            // The job read back through the dispatcher carries the drill's result.
            Assert.Equal(VerificationResult.Passed, (await DispatchAsync<JobDto>(IpcMethod.GetJob, new IdRequest { Id = job.Id })).Drill.LastResult);
        });
    }

    /// <summary>
    /// Saves an archive job to the agent's backups folder, runs it once and asserts success before
    /// handing back the job and folder.
    /// </summary>
    static async Task<(JobDto Job, string Backups)> BackedUpAsync(AgentProcess agent, string source)
    {
        var backups = Path.Combine(agent.Root, "backups");
        var job = await agent.CallAsync<JobDto>(IpcMethod.SaveJob, FileJob(source, backups));
        var run = await RunAsync(agent, IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
        Assert.True(run.Status == RunStatus.Succeeded, Log(run));
        return (job, backups);
    }

    static async Task<FileListDto> ListAsync(AgentProcess agent, FileListRequestDto request)
    {
        var listing = await agent.CallAsync<FileListDto>(IpcMethod.ListFiles, request);
        // ListFiles may answer Pending while the listing is built; the request is repeated up to
        // 60 more times, without a pause, before the test asserts a finished listing.
        for (var tries = 0; listing.Pending && tries < 60; tries++)
            listing = await agent.CallAsync<FileListDto>(IpcMethod.ListFiles, request);
        Assert.False(listing.Pending);
        return listing;
    }

    [Fact]
    public async Task Run_writes_an_archive_with_its_manifest_the_backup_is_browsed_and_searched_and_the_gated_kinds_are_refused()
    {
        using var agent = AgentProcess.Start();
        var source = Path.Combine(agent.Root, "source");
        var files = MakeSet(source);
        var (job, backups) = await BackedUpAsync(agent, source);

        // One full backup gives exactly one artifact and one zip anywhere under the destination.
        var artifact = Assert.Single(await agent.CallAsync<List<ArtifactDto>>(IpcMethod.ListArtifacts, new IdRequest { Id = job.Id }));
        Assert.Equal(BackupKind.Full, artifact.Kind);
        var archive = Assert.Single(Directory.GetFiles(backups, "*.zip", SearchOption.AllDirectories));
        using (var reader = MiriTo.Core.Archive.ZipArchiveReader.OpenFile(archive))
        {
            // Entries are named source/<relative path>, prefixed by the source folder's name,
            // alongside the manifest.
            var names = reader.Entries.Select(e => e.Name).ToList();
            Assert.Contains("mirito-manifest.json", names);
            Assert.All(files.Keys, f => Assert.Contains("source/" + f, names));
            // Every entry, the manifest included, is encrypted.
            Assert.All(reader.Entries, e => Assert.True(e.Encrypted));
        }

        var top = await ListAsync(agent, new FileListRequestDto { JobId = job.Id });
        Assert.Equal(files.Count, top.TotalFiles);
        // The top level has one item per source: its name is the full source path, its path the
        // archive prefix.
        var root = Assert.Single(top.Items);
        Assert.Equal((source, "source", files.Count), (root.Name, root.Path, root.Files));
        var year = await ListAsync(agent, new FileListRequestDto { JobId = job.Id, Folder = "source/Année 2024" });
        Assert.Equal(["Q1 report", "notes café.txt"], year.Items.Select(i => i.Name));
        Assert.True(year.Items[0].IsFolder);
        // The Q1 report folder holds two files, data set.bin and the Japanese memo.
        Assert.Equal(2, year.Items[0].Files);
        // A search by part of a file name finds it inside nested folders and returns its full
        // archive path.
        var found = await ListAsync(agent, new FileListRequestDto { JobId = job.Id, Search = "メモ" });
        Assert.Equal("source/Année 2024/Q1 report/日本語 メモ.txt", Assert.Single(found.Items).Path);

        // Solo takes no differential and runs no drill: both are refused before a run begins.
        File.WriteAllText(Path.Combine(source, "readme.txt"), "changed");
        using var connection = agent.Connect();
        var differential = await connection.CallAsync(IpcMethod.RunNow, new RunNowRequest { JobId = job.Id, Kind = BackupKind.Differential });
        Assert.False(differential.Ok);
        Assert.Contains("Differential backup is part of the Server edition", differential.Error);
        var drill = await connection.CallAsync(IpcMethod.RunDrill, new IdRequest { Id = job.Id });
        Assert.False(drill.Ok);
        Assert.Contains("part of the Datacenter edition", drill.Error);
        // History still holds only the first backup, so neither refused request started a run.
        Assert.Single(await agent.CallAsync<List<RunDto>>(IpcMethod.GetHistory, new HistoryQuery { JobId = job.Id, Limit = 10 }));
    }

    [Fact]
    public async Task Restore_files_into_another_folder_and_to_the_original_place_with_each_conflict_mode()
    {
        using var agent = AgentProcess.Start();
        var source = Path.Combine(agent.Root, "source");
        var files = MakeSet(source);
        // A second source that does not exist: the run warns and its log names it.
        var draft = FileJob(source, Path.Combine(agent.Root, "backups"));
        var missing = Path.Combine(agent.Root, "gone");
        draft.Files.Sources.Add(missing);
        var job = await agent.CallAsync<JobDto>(IpcMethod.SaveJob, draft);
        var backup = await RunAsync(agent, IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
        // A missing source gives a Warning, not a failure, and the run's log names the skipped
        // path.
        Assert.True(backup.Status == RunStatus.Warning, Log(backup));
        Assert.Contains($"Skipped {missing}: not found", Log(backup));
        // The fleet status written at the end of the run, once the agent lets it go, names that run's own result.
        for (var deadline = DateTime.UtcNow.AddMinutes(1); (await agent.CallAsync<List<RunDto>>(IpcMethod.ListActiveRuns)).Any(r => r.Id == backup.Id); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < deadline, "the backup was not let go");
        // The fleet status file sits under the destination, at a path derived from the machine
        // name.
        var fleet = IpcJson.Deserialize<FleetStatusDto>(File.ReadAllText(Path.Combine(agent.Root, "backups",
            MiriTo.Core.Analytics.FleetStatus.PathFor(Environment.MachineName))))!;
        Assert.Equal(RunStatus.Warning, Assert.Single(fleet.Jobs).LastResult);
        // Fills in the job id, runs the restore to completion and requires success.
        async Task<RunDto> Restore(FileRestoreRequestDto request)
        {
            request.JobId = job.Id;
            var run = await RunAsync(agent, IpcMethod.RestoreFiles, request);
            Assert.True(run.Status == RunStatus.Succeeded, Log(run));
            return run;
        }

        var target = Path.Combine(agent.Root, "restored");
        var first = await Restore(new FileRestoreRequestDto { TargetFolder = target, Include = ["source/Année 2024", "source/readme.txt"] });
        var history = await agent.CallAsync<List<RunDto>>(IpcMethod.GetHistory, new HistoryQuery { JobId = job.Id, Limit = 10 });
        Assert.False(Assert.Single(history, r => r.Id == first.Id).IsBackupRun);
        // Relative paths of everything restored, sorted, to compare with the expected set.
        var restored = Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(target, f)).Order();
        // Including the Année 2024 folder and readme gives every file not under deep, prefixed
        // with source.
        Assert.Equal(files.Keys.Where(f => !f.StartsWith("deep")).Select(f => Path.Combine("source", f)).Order(), restored);
        Assert.Equal(files["Année 2024/Q1 report/data set.bin"], File.ReadAllBytes(Path.Combine(target, "source", "Année 2024", "Q1 report", "data set.bin")));

        // In place: one file edited since the backup, one deleted.
        var notes = Path.Combine(source, "Année 2024", "notes café.txt");
        var leaf = Path.Combine(source, "deep", "a", "b", "c", "leaf.txt");
        File.WriteAllText(notes, "edited");
        File.Delete(leaf);
        // Restores the edited notes file and the deep folder, which holds the deleted leaf, to
        // where they were backed up from.
        FileRestoreRequestDto InPlace(FileConflictMode mode) => new() { ToOriginalLocation = true, Conflicts = mode, Include = ["source/Année 2024/notes café.txt", "source/deep"] };

        // Skip keeps the edited notes but still restores the deleted leaf, since nothing is in its
        // way.
        await Restore(InPlace(FileConflictMode.Skip));
        Assert.Equal("edited", File.ReadAllText(notes));
        Assert.Equal("leaf", File.ReadAllText(leaf));

        // The edited file is newer than its backup copy, so OverwriteIfOlder keeps it; after its
        // time is set far back, the backup copy replaces it.
        await Restore(InPlace(FileConflictMode.OverwriteIfOlder));
        Assert.Equal("edited", File.ReadAllText(notes));
        File.SetLastWriteTimeUtc(notes, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        await Restore(InPlace(FileConflictMode.OverwriteIfOlder));
        Assert.Equal("première", File.ReadAllText(notes));

        File.WriteAllText(notes, "edited again");
        // KeepBoth leaves the existing file and writes the backup copy beside it with (restored)
        // before the extension.
        await Restore(InPlace(FileConflictMode.KeepBoth));
        Assert.Equal("edited again", File.ReadAllText(notes));
        Assert.Equal("première", File.ReadAllText(Path.Combine(source, "Année 2024", "notes café (restored).txt")));

        // Overwrite replaces the existing file unconditionally.
        await Restore(InPlace(FileConflictMode.Overwrite));
        Assert.Equal("première", File.ReadAllText(notes));
    }

    [Fact]
    public async Task Archives_another_installation_wrote_are_found_and_imported_with_its_password()
    {
        // A shared destination both installations write to and read from.
        var shared = Directory.CreateTempSubdirectory("mirito-shared-").FullName;
        string otherPassword;
        // The first agent is disposed before the second starts, leaving only its archive and its
        // password.
        using (var other = AgentProcess.Start())
        {
            var job = await other.CallAsync<JobDto>(IpcMethod.SaveJob, FileJob(Path.Combine(other.Root, "source"), shared));
            MakeSet(Path.Combine(other.Root, "source"));
            var run = await RunAsync(other, IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
            Assert.True(run.Status == RunStatus.Succeeded, Log(run));
            otherPassword = (await other.CallAsync<ArchiveKeyDto>(IpcMethod.RevealArchivePassword)).Password;
        }

        using var agent = AgentProcess.Start();
        var mine = await agent.CallAsync<JobDto>(IpcMethod.SaveJob, FileJob(Path.Combine(agent.Root, "source"), shared));
        var find = new FindArchivesRequest { JobId = mine.Id, DestinationId = "folder" };
        // The other installation's archive is found, matches this job and is not yet catalogued.
        var found = Assert.Single((await agent.CallAsync<FindArchivesResult>(IpcMethod.FindArchives, find)).Archives);
        Assert.True(found.MatchesJob);
        Assert.False(found.AlreadyCatalogued);
        Assert.Equal(BackupKind.Full, found.Kind);

        var import = new ImportArchivesRequest { JobId = mine.Id, DestinationId = "folder", RemotePaths = [found.RemotePath] };
        var first = await agent.CallAsync<ImportArchivesResult>(IpcMethod.ImportArchives, import);
        // Without a password the archive is imported but the password does not open it.
        Assert.Equal((1, false), (first.Imported, first.PasswordWorks));
        import.ArchivePassword = otherPassword;
        var second = await agent.CallAsync<ImportArchivesResult>(IpcMethod.ImportArchives, import);
        // Importing again with the right password adds nothing new but records that the password
        // works.
        Assert.Equal((0, 1, true), (second.Imported, second.AlreadyCatalogued, second.PasswordWorks));
        Assert.True(Assert.Single((await agent.CallAsync<FindArchivesResult>(IpcMethod.FindArchives, find)).Archives).AlreadyCatalogued);

        // The imported backup restores with the password it was imported with.
        var target = Path.Combine(agent.Root, "restored");
        // With no Include list, the whole backup is restored.
        var restore = await RunAsync(agent, IpcMethod.RestoreFiles, new FileRestoreRequestDto { JobId = mine.Id, TargetFolder = target });
        Assert.True(restore.Status == RunStatus.Succeeded, Log(restore));
        Assert.Equal("leaf", File.ReadAllText(Path.Combine(target, "source", "deep", "a", "b", "c", "leaf.txt")));
        // The shared folder is deleted at the end; an IOException there is ignored.
        try { Directory.Delete(shared, true); } catch (IOException) { }
    }
}
