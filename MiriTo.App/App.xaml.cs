/*
 * Boots the console process: it creates app folders and logging, sets the render mode, and allows
 * one instance, handing off to a running one otherwise. It then picks an agent transport, builds
 * the main view model, window and tray icon around it, and initialises the model before showing
 * the window unless started with --tray. ShowConsole and ExitApplication are the public ways to
 * bring the window back and to quit, and exit disposes the tray and the transport before shutting
 * down. Errors reach ShowError either through Shell.ReportError or through the dispatcher's
 * unhandled-exception hook.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MiriTo.App.Interop;
using MiriTo.App.Services;
using MiriTo.App.ViewModels;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Util;

namespace MiriTo.App
{
    /// <summary>Starts the console, picks how it talks to the agent and owns the tray icon.</summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Named mutex in the Global namespace so it is visible across sessions. The process that
        /// creates it holds it, so a later process's zero-timeout wait fails while the first one
        /// runs.
        /// </summary>
        private static readonly Mutex SingleInstance = new Mutex(true, "Global\\MiriTo.Backup.Console", out _);

        private TrayIcon _tray;
        private MainWindow _window;
        private bool _exiting;

        public IAgentTransport Client { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Paths.EnsureCreated();
            AppLog.Initialise();
            ConfigureRendering(e.Args);

            // Checked after logging and render setup so a second instance still logs. It brings
            // the running console forward and quits before any agent connection is attempted.
            if (!SingleInstance.WaitOne(TimeSpan.Zero, false))
            {
                NativeInterop.ActivateExistingInstance();
                Shutdown();
                return;
            }

            // Lets code on any thread report an error. Invoke marshals to the UI thread because
            // the message box must be shown there.
            Shell.ReportError = ex => Dispatcher.Invoke(() => ShowError(ex));
            DispatcherUnhandledException += OnUnhandledException;

            bool startInTray = e.Args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the window and
            // tray constructors below need.
            Client = await SelectTransportAsync().ConfigureAwait(true);
            var viewModel = new MainViewModel(Client);
            if (!Client.IsInProcess)
            {
                // The event-log decision is tied to the edition only when a separate agent is in
                // use; the in-process engine leaves the policy unchanged.
                AppLog.EventLogPolicy = () => viewModel.IsPaidEdition;
            }

            _window = new MainWindow(viewModel);
            _tray = new TrayIcon(this, viewModel);

            try
            {
                // A failed initialisation is logged and shown as a banner instead of aborting
                // start-up, so the tray and window are still there.
                await viewModel.InitialiseAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Error("The console did not finish starting.", ex);
                viewModel.Banner = ex.Message;
            }

            if (!startInTray)
            {
                _window.Show();
            }
        }

        /// <summary>
        /// Prefers the agent service over its pipe. When that cannot be reached, an unpackaged
        /// install keeps a fresh pipe client to retry later, while a packaged one runs the engine in-process.
        /// </summary>
        private static async Task<IAgentTransport> SelectTransportAsync()
        {
            var pipe = new AgentClient();
            try
            {
                await pipe.ConnectAsync(default).ConfigureAwait(true);
                AppLog.Info("Connected to the MiriToAgent service.");
                return pipe;
            }
            catch (Exception ex)
            {
                // The failed pipe client is disposed first. An unpackaged install then gets a new,
                // unconnected client to retry with, and only a packaged install falls back to
                // running the engine in this process.
                await pipe.DisposeAsync().ConfigureAwait(true);
                if (!PackageContext.IsPackaged)
                {
                    AppLog.Warn("The console could not reach the agent service at start-up: " + ex.Message);
                    return new AgentClient();
                }

                var inProcess = new InProcessAgent();
                await inProcess.ConnectAsync(default).ConfigureAwait(true);
                return inProcess;
            }
        }

        private static void ConfigureRendering(string[] args)
        {
            bool useGpu = args.Any(a => a.Equals("--gpu", StringComparison.OrdinalIgnoreCase));
            RenderOptions.ProcessRenderMode = useGpu ? RenderMode.Default : RenderMode.SoftwareOnly;
            // The tier sits in the high word of RenderCapability.Tier, so shifting by 16 gives 0,
            // 1 or 2.
            int tier = RenderCapability.Tier >> 16;
            AppLog.Info($"Console rendering: {(useGpu ? "hardware (--gpu)" : "software")}; WPF reports tier {tier}.");
        }

        public void ShowConsole()
        {
            // Null until OnStartup has created the window, so a call made during start-up is
            // ignored.
            if (_window is null)
            {
                return;
            }

            if (!_window.IsVisible)
            {
                _window.Show();
            }

            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }

            _window.Activate();
            // Toggling Topmost raises the window above the others without leaving it pinned on
            // top.
            _window.Topmost = true;
            _window.Topmost = false;
        }

        public async void ExitApplication()
        {
            // Ignores a second exit request while the first is still waiting for the client to
            // shut down.
            if (_exiting)
            {
                return;
            }

            // Only the in-process engine runs backups inside this process, so only then can
            // exiting cancel one. Cancel is the default answer.
            if (Client is InProcessAgent agent && agent.HasActiveRuns
                && System.Windows.MessageBox.Show(
                    "A backup is still running and it will be cancelled if you exit.\n\nExit anyway?",
                    "MiriTo Backup", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            {
                return;
            }

            _exiting = true;
            _tray?.Dispose();
            try
            {
                Task dispose = Client.DisposeAsync().AsTask();
                // Waits at most 10 seconds for the client to close, then shuts down anyway; a slow
                // disposal is only logged.
                await Task.WhenAny(dispose, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(true);
                if (!dispose.IsCompleted)
                {
                    AppLog.Warn("Exit went ahead before the agent client finished shutting down.");
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("The agent client did not shut down cleanly.", ex);
            }

            Shutdown();
        }

        private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AppLog.Error("Unhandled exception on the UI thread.", e.Exception);
            ShowError(e.Exception);
            // Marking it handled keeps the console running after the error box instead of letting
            // WPF end the process.
            e.Handled = true;
        }

        private static void ShowError(Exception ex)
        {
            // Agent errors are shown as they are; any other exception also names the log folder.
            System.Windows.MessageBox.Show(
                ex is AgentException ? ex.Message : ex.Message + "\n\nMore detail is in " + Paths.LogFolder + ".",
                "MiriTo Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
