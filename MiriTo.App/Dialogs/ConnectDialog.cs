/*
 * Hosts the modal window where a backup job's database connection is edited, tested and saved. The
 * constructor fills the controls from the job while `_loading` is true, so change handlers that
 * fire during setup do nothing. Picking an engine, an auth mode or a bin folder re-runs
 * ApplyEngineVisibility, ApplyCredentialVisibility and RefreshDetection, which show the panes and
 * tool-detection text for that engine. OnTest sends the settings gathered by Collect as a
 * "conn.test" call and rebuilds the shared `_databases` list from the reply. OnSave writes the
 * settings back into the job and restores the old values if saving fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MiriTo.App.Controls;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Licensing;
using MiriTo.Core.Util;
using MiriTo.Engine.Providers;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace MiriTo.App.Dialogs;

public partial class ConnectDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    /// <summary>
    /// The engine chosen in the picker. It starts as the job's engine and is not written back to
    /// the job until Collect runs.
    /// </summary>
    private DbEngine _engine;
    /// <summary>
    /// Rows shown in the database list, each with its own tick. Every row added anywhere in this
    /// class subscribes UpdateSelectionCount to its PropertyChanged, so the count and the Save
    /// label follow each tick.
    /// </summary>
    private readonly ObservableCollection<DatabaseChoice> _databases = new();
    /// <summary>
    /// Stays true for the whole constructor. The engine pills and the bin-folder handler check it
    /// and ignore the events raised while the controls get their first values.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// A filtered view over `_databases`. The list binds to this view rather than to the
    /// collection, so typing in the filter box hides rows without removing them.
    /// </summary>
    private readonly ICollectionView _view;

    public ConnectDialog(MainViewModel model, JobDto job)
    {
        _model = model; _job = job;
        InitializeComponent();
        SizeToContent = SizeToContent.Manual;
        // The height is capped at 700 but kept 80 below the work area, so on a short screen the
        // window still fits.
        Height = Math.Min(700, SystemParameters.WorkArea.Height - 80);

        _view = CollectionViewSource.GetDefaultView(_databases);
        // The filter is set before the view is bound, so the list never shows an unfiltered first
        // pass.
        _view.Filter = FilterDatabase;
        DatabaseList.ItemsSource = _view;

        // The engine is set before the picker is built, so the matching pill starts checked.
        _engine = job.Connection.Engine;
        BuildEnginePicker();
        LoadFromJob();
        // From here on, engine, bin-folder and filter changes made by the person are acted on.
        _loading = false;
    }

    /// <summary>
    /// The database list is optional. The window is only as wide as the panes it shows, and
    /// never wider than the screen.
    /// </summary>
    private void ShowDatabasePane(bool show)
    {
        DatabasesPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        PaneDivider.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // 1060 leaves room for the connection form plus the database list. 700 fits the form
        // alone.
        double targetWidth = show ? 1060 : 700;
        Width = Math.Min(targetWidth, SystemParameters.WorkArea.Width - 80);
        if (show)
        {
            // The count is refreshed on every showing, so the label matches whatever rows were
            // added while the pane was hidden.
            UpdateSelectionCount();
        }
    }

    private bool FilterDatabase(object item)
    {
        // Null checks allow a call before the filter box exists. A blank or whitespace-only filter
        // lets every row through.
        string filter = DatabaseFilter?.Text?.Trim() ?? "";
        if (filter.Length == 0) return true;
        // Matching is a substring test that ignores case, so "sales" matches "Sales_2023".
        return item is DatabaseChoice d && d.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private void OnFilterDatabases(object sender, TextChangedEventArgs e) => _view?.Refresh();

    private bool IsLocalServer()
    {
        string s = ServerBox == null ? "" : ServerBox.Text.Trim();
        return s.Length == 0 || s.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               s.Equals("127.0.0.1", StringComparison.Ordinal) ||
               s.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// MiriTo cannot enumerate Firebird's databases — the protocol has no function for it. The
    /// person adds each path by hand. A local machine that has Firebird installed can also be
    /// pointed at the server's folder through the file browser; a remote one cannot, because the
    /// browser only reads this machine's disks.
    /// </summary>
    private void OnFirebirdPathKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the path box adds the path, the same as the Add button.
        if (e.Key == Key.Enter) AddFirebirdDatabase(FirebirdPathBox.Text);
    }

    private void OnAddFirebirdDatabase(object sender, RoutedEventArgs e) => AddFirebirdDatabase(FirebirdPathBox.Text);

    private void OnBrowseFirebirdDatabase(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a Firebird database",
            Filter = "Firebird databases (*.fdb;*.gdb)|*.fdb;*.gdb|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        // Nothing is added if the person cancels the file picker.
        if (dialog.ShowDialog() == true) AddFirebirdDatabase(dialog.FileName);
    }

    private void AddFirebirdDatabase(string path)
    {
        // Surrounding whitespace is removed first, then double quotes, so a pasted
        // "C:\Data\shop.fdb" with its quotes becomes C:\Data\shop.fdb.
        path = path.Trim().Trim('"');
        if (path.Length == 0) return;
        // The duplicate test ignores case, so C:\DB\A.FDB and c:\db\a.fdb count as one entry. A
        // duplicate only clears the box and shows a note.
        if (_databases.Any(d => d.Name.Equals(path, StringComparison.OrdinalIgnoreCase)))
        {
            TestResult.Foreground = Format.Muted;
            TestResult.Text = "That database is already in the list.";
            FirebirdPathBox.Clear();
            return;
        }
        long size = 0;
        // Size is read only when the file can be seen from this machine. Any error while reading
        // leaves it at 0, which is then labelled "size unknown", as is a remote path.
        try { if (File.Exists(path)) size = new FileInfo(path).Length; } catch { }
        var info = new DatabaseInfoDto
        {
            Name = path,
            SizeBytes = size,
            SizeLabel = size > 0 ? ByteSize.Format(size) : "size unknown",
            RecoveryModel = "added by hand",
            SupportsDifferential = false,
            SupportsLog = false,
        };
        // A path added by hand is ticked at once, because it was added in order to be backed up.
        var choice = new DatabaseChoice(info, selected: true);
        choice.PropertyChanged += (_, _) => UpdateSelectionCount();
        _databases.Add(choice);
        FirebirdPathBox.Clear();
        // The pane is shown in case this is the first row in the list.
        ShowDatabasePane(true);
        UpdateSelectionCount();
    }

    private void UpdateSelectionCount()
    {
        int selected = _databases.Count(d => d.Selected);
        // With 2 of 5 ticked this reads "2 of 5 selected" and the button "Save (2 databases)".
        // With an empty list the button just reads "Save".
        SelectionCount.Text = $"{selected} of {_databases.Count} selected";
        SaveButton.Content = _databases.Count > 0 ? $"Save ({selected} databases)" : "Save";
    }

    private void BuildEnginePicker()
    {
        // One pill is built for each value of DbEngine, so a new enum member gets a pill with no
        // change here.
        foreach (DbEngine engine in Enum.GetValues<DbEngine>())
        {
            // Pills sharing the group name "Engine" act as one radio group, so checking one
            // unchecks the rest.
            var pill = new RadioButton
            {
                Content = Label(engine), GroupName = "Engine",
                Style = (Style)FindResource("FilterPill"),
                Tag = engine, IsChecked = engine == _engine,
                Margin = new Thickness(0, 0, 6, 6),
            };
            pill.Checked += (_, _) =>
            {
                // Ignored during construction, so setting the job's own engine does not overwrite
                // the stored port.
                if (_loading) return;
                _engine = engine;
                // A switch of engine always replaces the port with that engine's default, even if
                // a custom port was typed.
                PortBox.Text = ProviderFactory.DefaultPort(engine).ToString();
                ApplyEngineVisibility();
            };
            EnginePanel.Children.Add(pill);
        }
    }

    /// <summary>
    /// Display names for the pills. Any engine not listed falls back to its enum name.
    /// </summary>
    private static string Label(DbEngine engine) => engine switch
    {
        DbEngine.SqlServer => "SQL Server",
        DbEngine.MySql => "MySQL",
        DbEngine.PostgreSql => "PostgreSQL",
        DbEngine.AzureSql => "Azure SQL",
        DbEngine.AmazonRds => "Amazon RDS",
        DbEngine.Firebird => "Firebird",
        _ => engine.ToString(),
    };

    /// <summary>
    /// MySQL has its own folder box. PostgreSQL and Amazon RDS share PgBinBox. Every other engine
    /// gets null, and the bin-folder steps then do nothing.
    /// </summary>
    private TextBox BinBoxFor(DbEngine engine) => engine switch
    {
        DbEngine.MySql => MysqlBinBox,
        DbEngine.PostgreSql or DbEngine.AmazonRds => PgBinBox,
        _ => null,
    };

    /// <summary>
    /// Shows what was found on this machine, and fills the folder field in when it found the
    /// tool.
    /// </summary>
    private void RefreshDetection(bool force = false)
    {
        // Returns at once when DetectionText is null, so a call made before that control exists
        // does nothing.
        if (DetectionText == null) return;

        if (_engine == DbEngine.Firebird)
        {
            // MSSQL instances shown for another engine are no longer a choice; clear them so a
            // stale chip cannot be clicked while Firebird is selected.
            InstancePanel.Children.Clear();
            // For Firebird, detection is only reported; it fills in no field, since database paths
            // are added on the right.
            string fbServer = ToolDiscovery.LocateFirebirdServer();
            if (fbServer != null)
            {
                DetectionIcon.Text = "✓";
                DetectionIcon.Foreground = Format.Ok;
                DetectionText.Text = $"Firebird is installed on this machine ({fbServer.TrimEnd('\\')}). " +
                    "Leave the host as localhost to back up databases here, then add each one by its file path on the right.";
            }
            else
            {
                DetectionIcon.Text = "•";
                DetectionIcon.Foreground = Format.Muted;
                DetectionText.Text = "No Firebird server on this machine. Enter the address of the server that hosts " +
                    "the databases — nothing needs installing here, backups go over the Firebird protocol.";
            }
            return;
        }

        // Engines that need no bin folder are offered the local SQL Server instances found
        // instead.
        if (!ToolDiscovery.NeedsBinFolder(_engine))
        {
            var instanceItems = ToolDiscovery.LocalSqlInstances();
            if (instanceItems.Count > 0)
            {
                DetectionIcon.Text = "✓"; DetectionIcon.Foreground = Format.Ok;
                // Each instance is listed as its connection target, with its edition in brackets
                // when one is known.
                DetectionText.Text = $"Found on this machine: {string.Join(", ", instanceItems.Select(i => i.ConnectionTarget + (i.Edition.Length > 0 ? " (" + i.Edition + ")" : "")))}. " +
                                     "Click one below, or type the address of a remote server.";
                ShowInstanceChips(instanceItems);
            }
            else
            {
                DetectionIcon.Text = "•"; DetectionIcon.Foreground = Format.Muted;
                DetectionText.Text = "No SQL Server instance is installed on this machine. Enter the address of the server to back up.";
                InstancePanel.Children.Clear();
            }
            return;
        }

        InstancePanel.Children.Clear();
        var box = BinBoxFor(_engine);
        if (box == null) return;

        // The folder already in the box is checked first. A folder that verifies is kept unless a
        // forced search was asked for.
        ToolLocation located = ToolDiscovery.Verify(_engine, box.Text);
        if (located == null || force)
        {
            // A search runs only when the typed folder did not verify, or when the Detect button
            // forced it. A find overwrites the box text.
            ToolLocation found = ToolDiscovery.Locate(_engine);
            if (found != null && (located == null || force))
            {
                box.Text = found.BinFolder;
                located = found;
            }
        }

        string tool = ToolDiscovery.RequiredTool(_engine);
        if (located != null)
        {
            DetectionIcon.Text = "✓"; DetectionIcon.Foreground = Format.Ok;
            DetectionText.Text = $"Found {located.Version} in {located.BinFolder} — detected from the {located.Source}.";
        }
        else
        {
            DetectionIcon.Text = "⚠"; DetectionIcon.Foreground = Format.Warn;
            // The hint names MySQL or MariaDB for the MySQL engine and PostgreSQL for every other
            // bin-folder engine.
            DetectionText.Text = $"{tool} was not found automatically. Open Advanced settings and use Browse… to pick " +
                $"the folder that contains it — typically the bin folder of your {(_engine == DbEngine.MySql ? "MySQL or MariaDB" : "PostgreSQL")} " +
                 "installation. Backups cannot run without it.";
        }
    }

    private void ShowInstanceChips(List<SqlInstance> instances)
    {
        InstancePanel.Children.Clear();
        foreach (var instance in instances)
        {
            var chip = new Button
            {
                Content = instance.ConnectionTarget, Style = (Style)FindResource("PillButton"),
                Margin = new Thickness(0, 0, 6, 6), Tag = instance,
            };
            chip.Click += (_, _) =>
            {
                ServerBox.Text = instance.ConnectionTarget;
                // Picking a chip also sets port 1433, the usual SQL Server port, replacing any
                // port that was typed.
                PortBox.Text = "1433";
            };
            InstancePanel.Children.Add(chip);
        }
    }

    private void OnBinPathChanged(object sender, TextChangedEventArgs e)
    {
        // Edits made while the job loads are skipped; ApplyEngineVisibility runs detection once at
        // the end of loading.
        if (_loading) return;
        RefreshDetection();
    }

    /// <summary>
    /// Unlike a plain refresh, this searches even when the typed folder already verifies.
    /// </summary>
    private void OnDetectBin(object sender, RoutedEventArgs e) => RefreshDetection(force: true);

    private void OnBrowseBin(object sender, RoutedEventArgs e)
    {
        var box = BinBoxFor(_engine);
        // The Browse button does nothing for engines that have no bin-folder box.
        if (box == null) return;

        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Select the folder containing " + ToolDiscovery.RequiredTool(_engine),
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(box.Text) ? box.Text : "",
        };
        if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;

        // The chosen folder is kept even when the tool is missing, so the person can still see and
        // correct it; the warning explains why.
        box.Text = dialog.SelectedPath;
        if (ToolDiscovery.Verify(_engine, dialog.SelectedPath) == null)
        {
            MessageBox.Show(ToolDiscovery.RequiredTool(_engine) + " is not in that folder.\n\n" +
                "Pick the \"bin\" folder inside the installation directory — that is where the command-line tools live.",
                "Folder does not contain the tool", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        RefreshDetection();
    }

    private void LoadFromJob()
    {
        var conn = _job.Connection;
        ServerBox.Text = conn.Server;
        // A port of 0 or less in the job shows the engine's default instead, for example 1433 for
        // a SQL Server job that has no port set.
        PortBox.Text = (conn.Port > 0 ? conn.Port : ProviderFactory.DefaultPort(conn.Engine)).ToString();
        UserBox.Text = conn.User;
        // The stored password is never loaded into the box; the label tells the person that a
        // blank box keeps it.
        PasswordLabel.Text = conn.HasStoredPassword ? "Password (stored — leave blank to keep)" : "Password";

        EncryptConnection.IsChecked = conn.EncryptConnection;
        TrustCertificate.IsChecked = conn.TrustServerCertificate;
        StagingBox.Text = conn.StagingPath;
        MysqlBinBox.Text = conn.Engine == DbEngine.MySql ? (conn.BinPath ?? "") : "";
        // Every engine other than MySQL puts the stored path in PgBinBox, even engines that have
        // no bin folder. Collect reads only the box that belongs to the engine.
        PgBinBox.Text = conn.Engine != DbEngine.MySql ? (conn.BinPath ?? "") : "";
        TimeoutBox.Text = conn.TimeoutSeconds.ToString();
        // An empty default database shows as "postgres".
        DefaultDbBox.Text = string.IsNullOrEmpty(conn.DefaultDatabase) ? "postgres" : conn.DefaultDatabase;
        SslModeBox.Text = conn.SslMode;
        // Only the value "file", in any case, selects the file mode. Every other value selects the
        // environment mode.
        PassEnv.IsChecked = !conn.PasswordMode.Equals("file", StringComparison.OrdinalIgnoreCase);
        PassFile.IsChecked = !PassEnv.IsChecked.Value;

        UseSsh.IsChecked = conn.UseSshTunnel;
        SshFields.Visibility = conn.UseSshTunnel ? Visibility.Visible : Visibility.Collapsed;
        // Without the datacenter licence the SSH option is locked, but only when the job does not
        // already use a tunnel, so an existing tunnel stays visible and editable.
        if (!_model.IsDatacenter && !conn.UseSshTunnel)
        {
            UseSsh.IsEnabled = false;
            SshLocked.Text = FeatureGate.Explain("Connecting through an SSH tunnel", false);
            SshLocked.Visibility = Visibility.Visible;
        }
        SshHost.Text = conn.SshHost ?? "";
        SshPort.Text = conn.SshPort.ToString();
        SshUser.Text = conn.SshUser ?? "";
        SshKey.Text = conn.SshKeyFile ?? "";

        foreach (var db in _job.AvailableDatabases)
        {
            // A discovered database starts ticked only if the job already backs it up, matched by
            // exact name.
            var choice = new DatabaseChoice(db, _job.Databases.Contains(db.Name));
            choice.PropertyChanged += (_, _) => UpdateSelectionCount();
            _databases.Add(choice);
        }
        DatabaseSubtitle.Text = $"{_job.EngineLabel} — {_job.Connection.Server}";
        // The pane opens only when the job already knows some databases. Firebird turns it on in
        // ApplyEngineVisibility anyway.
        ShowDatabasePane(_databases.Count > 0);
        ApplyEngineVisibility();
    }

    private void ApplyEngineVisibility()
    {
        // SQL Server and Azure SQL share one set of panels, and so do PostgreSQL and Amazon RDS.
        bool sqlServer = _engine is DbEngine.SqlServer or DbEngine.AzureSql;
        bool mysql = _engine == DbEngine.MySql;
        bool postgres = _engine is DbEngine.PostgreSql or DbEngine.AmazonRds;
        bool firebird = _engine == DbEngine.Firebird;

        ServerLabel.Text = _engine switch
        {
            DbEngine.SqlServer => "Server \\ instance",
            DbEngine.AzureSql => "Server name (….database.windows.net)",
            DbEngine.AmazonRds => "Endpoint",
            _ => "Host",
        };
        FirebirdAddPanel.Visibility = firebird ? Visibility.Visible : Visibility.Collapsed;
        // The decision to show the file browser is made each time this method runs, from the host
        // typed at that moment.
        FirebirdBrowseButton.Visibility = firebird && IsLocalServer() ? Visibility.Visible : Visibility.Collapsed;
        // Firebird keeps its path panel, so the database list pane shows even while it is empty.
        if (firebird) ShowDatabasePane(true);
        MssqlAdvanced.Visibility = sqlServer ? Visibility.Visible : Visibility.Collapsed;
        MysqlAdvanced.Visibility = mysql ? Visibility.Visible : Visibility.Collapsed;
        PgAdvanced.Visibility = postgres ? Visibility.Visible : Visibility.Collapsed;
        // SSH settings are offered for every engine except SQL Server and Azure SQL.
        SshAdvanced.Visibility = sqlServer ? Visibility.Collapsed : Visibility.Visible;

        AuthPanel.Visibility = sqlServer ? Visibility.Visible : Visibility.Collapsed;
        // Item 0 is the integrated option in both lists, Entra ID for Azure SQL and Windows
        // Authentication otherwise. Collect relies on this order.
        AuthBox.ItemsSource = _engine == DbEngine.AzureSql
            ? new object[] { "Microsoft Entra ID", "SQL authentication" }
            : new object[] { "Windows Authentication", "Server login & password" };
        // The choice comes from the job's saved auth mode, not from the current box, so a switch
        // of engine resets it to the saved setting.
        AuthBox.SelectedIndex = _job.Connection.Auth is AuthMode.WindowsAuthentication or AuthMode.EntraId ? 0 : 1;
        ApplyCredentialVisibility();
        RefreshDetection();
    }

    /// <summary>
    /// Windows Authentication runs as the account the service runs under, so a server login
    /// cannot be entered for it and does not apply. Where Windows Authentication fails with
    /// "Login failed for user 'NT AUTHORITY\SYSTEM'" the server simply does not accept the
    /// machine account — creating a login for that account is what fixes it, not typing a
    /// different name here.
    /// </summary>
    private void ApplyCredentialVisibility()
    {
        // Index 0 means Entra ID on Azure SQL, so login fields are hidden there too. For every
        // other engine the fields always show.
        bool windowsAuth = _engine is DbEngine.SqlServer or DbEngine.AzureSql
                           && AuthBox.SelectedIndex == 0;
        CredentialsPanel.Visibility = windowsAuth ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnAuthChanged(object sender, SelectionChangedEventArgs e) => ApplyCredentialVisibility();

    private void OnToggleAdvanced(object sender, RoutedEventArgs e)
    {
        bool show = AdvancedPanel.Visibility != Visibility.Visible;
        AdvancedPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The arrow points down while the panel is open and right while it is closed.
        AdvancedToggle.Content = (show ? "▾" : "▸") + " Advanced settings";
    }

    private void OnToggleSsh(object sender, RoutedEventArgs e) =>
        SshFields.Visibility = UseSsh.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        TestSpinner.Visibility = Visibility.Visible;
        TestResult.Text = "";
        TestButton.IsEnabled = false;
        try
        {
            // The test uses a throwaway job built from the current fields, so testing never
            // changes `_job`.
            var probe = new JobDto { Id = _job.Id, Name = _job.Name, Connection = Collect() };
            var reply = await _model.Client.CallAsync<TestConnectionResultDto>("conn.test", probe);
            // A server whose identity changed is trusted only after the person confirms it,
            // and the test then runs once more.
            if (reply != null && reply.IdentityChanged
                && DialogHost.ConfirmTrustNewIdentity(this, reply.Message))
            {
                // Trust is set only on the probe's copy. If the person declines, the first reply,
                // which reports the changed identity, is shown instead.
                probe.Connection.TrustNewIdentity = true;
                reply = await _model.Client.CallAsync<TestConnectionResultDto>("conn.test", probe);
            }
            var result = reply;
            // A null reply leaves the result area blank; the finally block still hides the spinner
            // and re-enables the button.
            if (result == null) return;
            TestResult.Foreground = result.Success ? Format.Ok : Format.Bad;
            TestResult.Text = (result.Success ? "✓ " : "✗ ") + result.Message;
            if (result.Success)
            {
                // Ticks made in this dialog win. For example, if A is ticked and the server
                // returns A and B, then A stays ticked and B does not.
                var previouslySelected = _databases.Where(d => d.Selected).Select(d => d.Name).ToHashSet();
                if (previouslySelected.Count == 0)
                {
                    // Nothing ticked in the box — fall back to whatever the job said when it opened.
                    previouslySelected = new HashSet<string>(_job.Databases);
                }
                // Firebird's list holds databases added by hand, so it is kept and only new ones
                // are added; other engines replace the list.
                bool firebird = _engine == DbEngine.Firebird;
                var known = firebird
                    ? _databases.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>();
                if (!firebird) _databases.Clear();
                foreach (var db in result.Databases)
                {
                    if (known.Contains(db.Name)) continue;
                    // When neither the dialog nor the job has any ticks, every database returned
                    // is ticked.
                    var choice = new DatabaseChoice(db, previouslySelected.Count == 0 || previouslySelected.Contains(db.Name));
                    choice.PropertyChanged += (_, _) => UpdateSelectionCount();
                    _databases.Add(choice);
                }
                DatabaseSubtitle.Text = firebird
                    ? $"{result.ServerVersion} — {_databases.Count} listed. Firebird cannot enumerate " +
                      "databases, so add any that are missing."
                    : $"{result.ServerVersion} — {result.Databases.Count} found";
                // The filter is cleared so the newly loaded rows are not hidden by an old search.
                DatabaseFilter.Text = "";
                ShowDatabasePane(true);
                ShowPermissionFix(result.Identity);
            }
        }
        catch (Exception ex)
        {
            TestResult.Foreground = Format.Bad;
            TestResult.Text = "✗ " + ex.Message;
        }
        finally
        {
            TestSpinner.Visibility = Visibility.Collapsed;
            TestButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The only prescription MiriTo will hand anyone: a SQL-side grant you can review, copy and
    /// run under a DBA who holds the credential MiriTo does not. Offered only where one is
    /// actually needed.
    /// </summary>
    private string _identity = "";

    private void ShowPermissionFix(string identity)
    {
        // The identity is kept for OnCopyPermissionFix. It stays empty until a test succeeds.
        _identity = identity;
        // The rows checked are whatever the list holds now, including rows kept from before this
        // test.
        var lacking = _databases.Where(d => !d.Info.CanBackUp).ToList();
        bool sqlServer = _engine is DbEngine.SqlServer or DbEngine.AzureSql;
        if (lacking.Count == 0 || !sqlServer)
        {
            PermissionFix.Visibility = Visibility.Collapsed;
            return;
        }

        string who = identity.Length > 0 ? identity : "the account the MiriTo service runs as";
        // The noun follows the count, so 1 gives "1 database" and 3 gives "3 databases".
        PermissionFixText.Text =
            $"{lacking.Count} database{(lacking.Count == 1 ? "" : "s")} cannot be backed up by {who}. " +
            "Backups of them will fail. A SQL administrator needs to grant the right — MiriTo cannot " +
            "grant it to itself, and should not be able to.";
        PermissionFix.Visibility = Visibility.Visible;
    }

    private void OnCopyPermissionFix(object sender, RoutedEventArgs e)
    {
        // The list of databases is rebuilt at copy time, so the script matches the rows currently
        // in the list.
        var lacking = _databases.Where(d => !d.Info.CanBackUp).Select(d => d.Name).ToList();
        if (lacking.Count == 0) return;
        // The account the backups actually run as, not a guess at what to create. A Windows
        // service installs under LocalSystem by default, which no SQL login maps to without an
        // explicit user mapping — db_backupoperator plus that mapping is the least that works.
        string login = _identity.Length > 0 ? _identity : @"NT AUTHORITY\SYSTEM";

        var sql = new System.Text.StringBuilder();
        sql.AppendLine("-- Grants the MiriTo backup service permission to back up these databases.");
        sql.AppendLine("-- Run as a SQL Server administrator (sysadmin). db_backupoperator is the");
        sql.AppendLine("-- least privilege that allows BACKUP DATABASE: it grants no read access to");
        sql.AppendLine("-- the data itself.");
        sql.AppendLine();
        // Brackets escaped: an account or database name with one of those characters would
        // otherwise break out of the bracketed identifier and run whatever follows it.
        sql.AppendLine("USE master;");
        // The login is created in master only if it does not exist, so running the script twice is
        // harmless. FROM WINDOWS assumes a Windows account name.
        sql.AppendLine($"IF SUSER_ID(N'{Escape(login)}') IS NULL");
        sql.AppendLine($"    CREATE LOGIN [{Bracket(login)}] FROM WINDOWS;");
        // GO ends each batch in tools such as SSMS and sqlcmd, so each USE takes effect before the
        // statements that follow it.
        sql.AppendLine("GO");
        foreach (string db in lacking)
        {
            sql.AppendLine();
            sql.AppendLine($"USE [{Bracket(db)}];");
            sql.AppendLine($"IF DATABASE_PRINCIPAL_ID(N'{Escape(login)}') IS NULL");
            // Creating the database user is likewise skipped when it already exists. ALTER ROLE
            // then adds the login to the role.
            sql.AppendLine($"    CREATE USER [{Bracket(login)}] FOR LOGIN [{Bracket(login)}];");
            sql.AppendLine($"ALTER ROLE db_backupoperator ADD MEMBER [{Bracket(login)}];");
            sql.AppendLine("GO");
        }

        try
        {
            System.Windows.Clipboard.SetText(sql.ToString());
            TestResult.Foreground = Format.Ok;
            TestResult.Text = $"✓ The SQL is on the clipboard. Run it as a SQL administrator, then test again.";
        }
        catch (Exception ex)
        {
            TestResult.Foreground = Format.Bad;
            TestResult.Text = "✗ The clipboard could not be written. " + ex.Message;
        }
    }

    /// <summary>
    /// Doubles each closing bracket, so my]db becomes my]]db inside [ ]. Escape does the same for
    /// quotes in N'...' literals, so O'Brien becomes O''Brien.
    /// </summary>
    private static string Bracket(string name) => name.Replace("]", "]]");
    private static string Escape(string value) => value.Replace("'", "''");

    private void OnToggleAll(object sender, RoutedEventArgs e)
    {
        // If any row is unticked, every row is ticked; otherwise every row is unticked. This
        // covers rows the filter hides. For example, 3 of 5 ticked becomes 5 of 5, and 5 of 5
        // becomes 0.
        bool selectAll = _databases.Any(d => !d.Selected);
        foreach (var d in _databases) d.Selected = selectAll;
        UpdateSelectionCount();
    }

    private ConnectionDto Collect()
    {
        // Collect starts from a clone of the job's connection, so settings this dialog has no
        // field for keep their values.
        var c = _job.Connection.Clone();
        c.Engine = _engine;
        c.Server = ServerBox.Text.Trim();
        // A port that does not parse as a number falls back to the engine's default.
        c.Port = int.TryParse(PortBox.Text, out int p) ? p : ProviderFactory.DefaultPort(_engine);
        c.User = UserBox.Text.Trim();
        // A blank password box yields null rather than an empty string.
        c.Password = PasswordBox.Password.Length > 0 ? PasswordBox.Password : null;

        bool sql = _engine is DbEngine.SqlServer or DbEngine.AzureSql;
        // AuthBox is read only for SQL Server and Azure SQL. Every other engine always uses a
        // server login.
        c.Auth = sql
            ? (AuthBox.SelectedIndex == 0
                ? (_engine == DbEngine.AzureSql ? AuthMode.EntraId : AuthMode.WindowsAuthentication)
                : AuthMode.ServerLogin)
            : AuthMode.ServerLogin;
        c.EncryptConnection = EncryptConnection.IsChecked == true;
        c.TrustServerCertificate = TrustCertificate.IsChecked == true;
        c.StagingPath = StagingBox.Text.Trim();
        // Only the box belonging to the selected engine supplies the path, so a leftover path
        // from another engine never ends up in the job. The controls are hidden, not cleared,
        // and stay loaded the whole time the dialog is open.
        c.BinPath = _engine switch
        {
            DbEngine.MySql => MysqlBinBox.Text.Trim(),
            DbEngine.PostgreSql or DbEngine.AmazonRds => PgBinBox.Text.Trim(),
            _ => "",
        };
        // A timeout that does not parse becomes 30. Others are clamped to 1–600, so "0" becomes 1
        // and "900" becomes 600.
        c.TimeoutSeconds = int.TryParse(TimeoutBox.Text, out int t) ? Math.Clamp(t, 1, 600) : 30;
        c.DefaultDatabase = DefaultDbBox.Text.Trim();
        // A picked list item supplies its content; otherwise the typed text is used.
        c.SslMode = (SslModeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? SslModeBox.Text;
        c.PasswordMode = PassFile.IsChecked == true ? "file" : "env";

        c.UseSshTunnel = UseSsh.IsChecked == true;
        c.SshHost = SshHost.Text.Trim();
        // An SSH port that does not parse becomes 22.
        c.SshPort = int.TryParse(SshPort.Text, out int sp) ? sp : 22;
        c.SshUser = SshUser.Text.Trim();
        c.SshKeyFile = SshKey.Text.Trim();
        c.SshPassword = SshPassword.Password.Length > 0 ? SshPassword.Password : null;
        return c;
    }

    /// <summary>
    /// Closes with a false result; the job is not changed.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    /// <summary>
    /// If saving fails the job keeps its previous settings and the dialog stays open, so a
    /// failed save is not mistaken for a successful one.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // The three old values are kept so that a failed save can put them back.
            var previousConnection = _job.Connection;
            var previousAvailable = _job.AvailableDatabases;
            var previousDatabases = _job.Databases;
            _job.Connection = Collect();
            // The database lists are replaced only when the dialog holds rows, so an empty list
            // leaves the job's lists unchanged.
            if (_databases.Count > 0)
            {
                _job.AvailableDatabases = _databases.Select(d => d.Info).ToList();
                _job.Databases = _databases.Where(d => d.Selected).Select(d => d.Name).ToList();
            }
            try { await _model.SaveJobAsync(_job); }
            catch
            {
                _job.Connection = previousConnection;
                _job.AvailableDatabases = previousAvailable;
                _job.Databases = previousDatabases;
                // The error is rethrown, so the outer catch reports it and CloseWith is skipped.
                throw;
            }
            CloseWith(true);
        }
        catch (Exception ex) { Shell.ReportError(ex); }
    }
}
