using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

// MiriTo.Updater — applies a staged MiriTo Backup release.
//
// Installing means replacing files the app holds open, so it is done by a separate program
// while the app is not running.
//
// Shape of the update:
//
//     app   stages + spawns this + exits
//     this  waits for the app   →   stops the service   →   renames the install aside
//           →   installs the new files   →   copies your settings across   →   starts the service
//           →   relaunches the app
//
// The install is addressed by path (--staged / --install).
int Run(string[] args) {
    var parsed = ParseArguments(args);
    if (parsed is null) {
        Console.Error.WriteLine("Usage: MiriTo.Updater --staged <dir> --install <dir> --pid <n> --version <v>");
        // The exit codes are 2 for bad arguments, 3 for a refused precheck with nothing changed, 1
        // for a failed update and 0 for success.
        return Stop(2);
    }
    var (staged, install, pid, version) = parsed.Value;
    // Trimming the separator keeps the backup a sibling of the install, e.g. "C:\Apps\MiriTo\"
    // gives "C:\Apps\MiriTo.previous", so the move below is a rename on the same volume.
    var previous = install.TrimEnd(Path.DirectorySeparatorChar) + ".previous";

    Console.Title = "MiriTo Backup — updating";
    Say($"Updating MiriTo Backup to {version}");
    Say($"  from : {install}");
    Say($"  using: {staged}");
    Console.WriteLine();

    if (!SafeInstallPath(install)) return Stop(3);
    if (!Directory.Exists(staged)) {
        Say("The staged update is missing. Nothing was changed.");
        return Stop(3);
    }

    var serviceWasRunning = false;
    var moved = false;
    try {
        WaitForExit(pid);
        serviceWasRunning = ServiceIsRunning();

        if (serviceWasRunning) {
            Say("Stopping the backup service…");
            // sc.exe exits with 1062 when the service is not active. A service that stopped on its
            // own in the meantime is not an error.
            RunSc("stop", alsoFine: 1062);
            WaitForServiceStopped();
        }

        // A previous run may have left its backup behind; clear it first so the rename can
        // succeed.
        if (Directory.Exists(previous)) RemoveTree(previous);
        // RemoveTree does not throw after its retries, so the result is checked here instead.
        if (Directory.Exists(previous)) {
            throw new IOException(
                $"{previous} is left over from an earlier update and could not be removed. Close anything using it (an Explorer window, a command prompt), delete it, then run the update again.");
        }

        Say("Setting the current version aside…");
        Directory.Move(install, previous);
        moved = true;

        Say("Installing the new version…");
        // This must run before CopyTree, because the copied files take their inherited ACL from
        // this directory as it is at copy time.
        CopyDirectorySecurity(previous, install);
        CopyTree(staged, install);
        // This runs after CopyTree so that any file the new version ships is never overwritten by
        // the old one.
        CarryUserData(previous, install);

        if (serviceWasRunning) {
            Say("Starting the backup service…");
            // 1056 is the code for a service that is already running.
            RunSc("start", alsoFine: 1056);
        }

        // From here on a failure no longer rolls back. The new version is installed and its
        // service started, so the old copy is only cleanup.
        moved = false;
        Say("Cleaning up…");
        // RemoveTree gives up silently. A leftover .previous is cleared at the start of the next
        // run.
        RemoveTree(previous);

        Console.WriteLine();
        Say($"MiriTo Backup {version} installed.");
        Say("Your jobs, schedules, credentials and history were not modified.");
        LaunchApp(install);
        ScheduleStagedCleanup(staged);
        return 0;
    } catch (Exception ex) {
        Console.WriteLine();
        Say("The update failed: " + ex.Message);

        // Put the previous version back so nothing is left half-installed.
        try {
            if (moved && Directory.Exists(previous)) {
                Say("Restoring the previous version…");
                // The install may already be partly recreated by CopyDirectorySecurity or
                // CopyTree. Directory.Move fails if the destination exists, so it has to go first.
                if (Directory.Exists(install)) RemoveTree(install);
                Directory.Move(previous, install);
                Say("The previous version was restored.");
            }
            // The service is restarted even when nothing was moved, e.g. when the stop succeeded
            // but the rename failed.
            if (serviceWasRunning) RunSc("start", alsoFine: 1056);
        } catch (Exception restoreEx) {
            Say("Rollback also failed: " + restoreEx.Message);
            Say($"The previous version is at: {previous}");
            Say($"Copy it back over the install folder, then run Install.cmd as administrator.");
        }

        Say("Your jobs, schedules, credentials and history were not modified.");
        return Stop(1);
    }
}

return Run(args);

int Stop(int code) {
    Console.WriteLine();
    Console.WriteLine("Press any key to close.");
    // ReadKey throws InvalidOperationException when input is redirected or there is no console;
    // closing then proceeds without waiting.
    try { Console.ReadKey(true); } catch (InvalidOperationException) { }
    return code;
}

// --- Safety ---------------------------------------------------------------------------------

// Refuse anywhere that also holds user data. Replacing the "install" there would delete the
// customer's data.
bool SafeInstallPath(string install) {
    if (string.IsNullOrWhiteSpace(install) || !Directory.Exists(install)) {
        Say("The install folder does not exist. Nothing was changed.");
        return false;
    }
    var hasApp = File.Exists(Path.Combine(install, "MiriTo.App.exe"));
    var hasAgent = File.Exists(Path.Combine(install, "MiriTo.Agent.exe"));
    if (!hasApp && !hasAgent) {
        Say("That folder does not contain MiriTo Backup. Nothing was changed.");
        return false;
    }
    var full = Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar);
    foreach (var location in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetEnvironmentVariable("MIRITO_HOME") ?? "" }) {
        // MIRITO_HOME falls back to "" when unset, and that entry is skipped here.
        if (string.IsNullOrWhiteSpace(location)) continue;
        var loc = Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar);
        // Equal, or somewhere inside? Another install is a sibling, so neither test can bite it.
        if (full.Equals(loc, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(loc + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            Say($"Refusing to update: {full} is inside a data folder ({loc}).");
            Say("Nothing was changed.");
            return false;
        }
    }
    // For "C:\" both sides trim to "C:", so a root install is refused. A null root counts as not a
    // root.
    if (Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar).Equals(full, StringComparison.OrdinalIgnoreCase) ?? false) {
        Say("Refusing to update a drive root. Nothing was changed.");
        return false;
    }
    return true;
}

void WaitForExit(int pid) {
    // A pid of 0 means --pid was missing or not a number, so there is nothing to wait for.
    if (pid <= 0) return;
    try {
        // GetProcessById throws ArgumentException when no such process is running.
        using var process = Process.GetProcessById(pid);
        Say("Waiting for MiriTo Backup to close…");
        if (!process.WaitForExit(30_000)) {
            Say("It is still running; asking it to close.");
            try { process.CloseMainWindow(); } catch (Exception) { }
            process.WaitForExit(15_000);
        }
    } catch (ArgumentException) {
        // Already gone.
    }
}

// --- Service control ------------------------------------------------------------------------

bool ServiceIsRunning(bool orStopping = false) {
    try {
        var info = new ProcessStartInfo("sc.exe", "query MiriToAgent") {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(info);
        if (process is null) return false;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Any failure to query counts as "not running". The service is then neither stopped before
        // the update nor started after it. A service that is still stopping keeps its files open,
        // so a pending state counts as running where orStopping is set.
        return output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase) ||
               orStopping && output.Contains("_PENDING", StringComparison.OrdinalIgnoreCase);
    } catch (Exception) {
        return false;
    }
}

void WaitForServiceStopped() {
    // This polls at most 30 times, one second apart, so it waits about 30 s before giving up.
    for (var i = 0; i < 30; i++) {
        if (!ServiceIsRunning(orStopping: true)) return;
        Thread.Sleep(1000);
    }
    throw new IOException("The backup service did not stop. The update was not applied.");
}

void RunSc(string verb, int alsoFine) {
    var info = new ProcessStartInfo("sc.exe", $"{verb} MiriToAgent") {
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
    };
    using var process = Process.Start(info) ?? throw new IOException("sc.exe could not be started.");
    var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
    process.WaitForExit();
    if (process.ExitCode == 0 || process.ExitCode == alsoFine) return;
    if (process.ExitCode == 5) {
        throw new IOException($"Windows refused to {verb} the backup service (access denied). The update has to be approved as an administrator; run it again and accept the prompt.");
    }
    var detail = output.Trim().Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
    throw new IOException($"Could not {verb} the backup service (sc.exe exit code {process.ExitCode}). {detail}".Trim());
}

// --- Files ----------------------------------------------------------------------------------

// A freshly created directory inherits its ACL from its parent. When the previous tree did not
// inherit (its access rules were protected), give the new one the same explicit rules.
// Call before moving anything in.
void CopyDirectorySecurity(string template, string target) {
    // Access-control lists are Windows only; elsewhere the new folder keeps the ordinary permissions.
    if (!OperatingSystem.IsWindows()) { Directory.CreateDirectory(target); return; }
    var source = new DirectoryInfo(template).GetAccessControl(AccessControlSections.Access);
    var targetDirectory = Directory.CreateDirectory(target);
    if (!source.AreAccessRulesProtected) return; // ordinary inheritance — leave the target as is

    var acl = new DirectorySecurity();
    // preserveInheritance: false copies nothing the source only inherited. The new tree gets just
    // the source's explicit rules.
    acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
    // Rules are read as SIDs, so accounts are not resolved to names and back.
    foreach (FileSystemAccessRule rule in source.GetAccessRules(includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier))) {
        acl.AddAccessRule(rule);
    }
    // Set the Administrators owner only when running elevated.
    if (IsAdministrator()) {
        acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
    }
    targetDirectory.SetAccessControl(acl);
}

bool IsAdministrator() {
    try {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    } catch (Exception) {
        return false;
    }
}

// Overwrites what is there. Nothing from the old tree survives except user data, so an upgrade
// that drops a file also drops it here.
void CopyTree(string from, string to) {
    Directory.CreateDirectory(to);
    // Directories are created separately so that empty ones in the staged tree exist in the
    // install too.
    foreach (var directory in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) {
        Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
    }
    foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
        var destination = Path.Combine(to, Path.GetRelativePath(from, file));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(file, destination, overwrite: true);
    }
}

// After a fresh install, put the old settings back so the customer does not have to
// re-register their destinations or extensions.
void CarryUserData(string oldInstall, string newInstall) {
    foreach (var file in Directory.GetFiles(oldInstall, "*", SearchOption.AllDirectories)) {
        var relative = Path.GetRelativePath(oldInstall, file);
        // Binaries and shipped configuration come from the new version; everything else is kept.
        if (Path.GetExtension(relative) is ".dll" or ".exe" or ".pdb" or ".json") continue;
        var destination = Path.Combine(newInstall, relative);
        if (File.Exists(destination)) continue; // the new version's default wins
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        } catch (Exception) {
            // A settings file that cannot be carried over is not worth failing the update over.
        }
    }
}

void RemoveTree(string path) {
    if (!Directory.Exists(path)) return;
    // Retry: Explorer and AV scanners briefly hold freshly-closed files.
    for (var attempt = 0; attempt < 5; attempt++) {
        try {
            Directory.Delete(path, recursive: true);
            return;
        } catch (IOException) {
            Thread.Sleep(500);
        } catch (UnauthorizedAccessException) {
            Thread.Sleep(500);
        }
    }
}

// --- Launch / cleanup -----------------------------------------------------------------------

// The folder above `staged` (named MiriToUpdate-…) holds what the app downloaded for this
// update. Removed a little later, because this process may still have files inside it open.
void ScheduleStagedCleanup(string staged) {
    try {
        var root = Path.GetDirectoryName(staged);
        // This only deletes a parent that has the update-folder prefix, so staging a folder
        // elsewhere never removes its parent.
        if (root is null || !Path.GetFileName(root).StartsWith("MiriToUpdate-", StringComparison.Ordinal)) return;
        // Through cmd, detached: enough pings that this process has certainly exited and
        // released the files, so /s /q removes the whole thing without a prompt.
        var info = new ProcessStartInfo("cmd.exe", "/c ping -n 8 127.0.0.1 >nul & rmdir /s /q \"%MIRITO_UPDATE_STAGING%\"") {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        info.Environment["MIRITO_UPDATE_STAGING"] = root;
        using (Process.Start(info)) { }
    } catch (Exception) {
        // Cosmetic.
    }
}

void LaunchApp(string install) {
    try {
        var exe = Path.Combine(install, "MiriTo.App.exe");
        if (!File.Exists(exe)) return;

        if (IsAdministrator()) {
            // Hand the launch back to the person's desktop session rather than leaving the GUI
            // running elevated.
            var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) {
                UseShellExecute = false,
            };
            info.ArgumentList.Add(exe);
            using (Process.Start(info)) { }
            return;
        }
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    } catch (Exception) {
        // The update is done either way.
    }
}

// --- Helpers --------------------------------------------------------------------------------

static (string Staged, string Install, int Pid, string Version)? ParseArguments(string[] args) {
    string? staged = null, install = null, version = null;
    var pid = 0;
    // Arguments are read in flag/value pairs. A trailing flag with no value is ignored, unknown
    // flags are skipped, and a repeated flag keeps the last value.
    for (var i = 0; i + 1 < args.Length; i += 2) {
        switch (args[i]) {
            case "--staged": staged = args[i + 1]; break;
            case "--install": install = args[i + 1]; break;
            case "--version": version = args[i + 1]; break;
            case "--pid": int.TryParse(args[i + 1], out pid); break;
        }
    }
    // --staged and --install are required. --version defaults to "" and --pid to 0.
    return staged is null || install is null ? null : (staged, install, pid, version ?? "");
}

static void Say(string message) => Console.WriteLine("  " + message);
