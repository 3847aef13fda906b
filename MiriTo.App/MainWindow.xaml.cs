/*
 * Hosts the console's four screens, wires up view-model callbacks that need a dialog owner, and
 * handles window chrome and keyboard shortcuts. The content views are created here and inherit
 * MainViewModel from the window's DataContext. New-job creation goes through the view model: it
 * asks this window for a job kind, then raises NewJobCreated, and the window opens the follow-up
 * dialog. Closing only hides the window, so the same instance survives for App.ShowConsole to
 * bring back.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using MiriTo.App.Dialogs;
using MiriTo.App.Interop;
using MiriTo.App.ViewModels;
using MiriTo.App.Views;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;

namespace MiriTo.App
{
    /// <summary>The console's single window; closing it only hides it to the tray.</summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public MainWindow(MainViewModel viewModel)
        {
            _viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;
            WorkAreaMaximise.Attach(this);

            OverviewScreen.Content = new OverviewView();
            JobScreen.Content = new JobDashboardView();
            HistoryScreen.Content = new HistoryView();
            SettingsScreen.Content = new SettingsView();

            ApplyBrandLogo();

            // Gives the view model a way to ask for a job kind, with this window as the dialog's
            // owner.
            viewModel.ChooseNewJobKind = () => NewJobKindDialog.Ask(this);
            viewModel.NewJobCreated += (JobDto job) =>
            {
                // BeginInvoke queues the dialog on the UI thread, so the event can be raised from
                // any thread and the code that raised it finishes first.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // File jobs go straight to choosing their file set; every other kind opens the
                    // connection dialog.
                    if (job.IsFileJob)
                    {
                        DialogHost.ShowFileSet(this, viewModel, job);
                        return;
                    }

                    DialogHost.ShowConnect(this, viewModel, job);
                }));
            };
        }

        private void OnFleet(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel model)
            {
                DialogHost.ShowFleet(this, model);
            }
        }

        /// <summary>Shows Assets\logo.png beside the executable when present, otherwise keeps the placeholder.</summary>
        private void ApplyBrandLogo()
        {
            try
            {
                // Resolved against the executable's folder rather than the working directory, so a
                // shortcut with a different start folder still finds it.
                string path = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
                if (!File.Exists(path))
                {
                    return;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                // OnLoad reads the whole file at EndInit, so the file is not held open afterwards.
                // Freeze makes the bitmap read-only.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                LogoImage.Source = bitmap;
                LogoImage.Visibility = Visibility.Visible;
                LogoFallback.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                AppLog.Debug("Could not load the brand logo, keeping the placeholder: " + ex.Message);
            }
        }

        private void OnJobClicked(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element until it finds the ListBoxItem that contains it.
            // Clicks anywhere else in the list do nothing.
            var node = e.OriginalSource as DependencyObject;
            while (node != null)
            {
                if (node is ListBoxItem)
                {
                    if (_viewModel.SelectedJob != null)
                    {
                        _viewModel.Screen = Screen.Job;
                    }

                    return;
                }

                // VisualTreeHelper.GetParent only accepts visuals, so non-visual elements such as
                // a text Run are climbed through the logical tree instead.
                node = node is Visual || node is Visual3D
                    ? VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
        }

        private void OnMinimise(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnMaximise(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling every close keeps this single window instance alive; it is hidden rather
            // than destroyed.
            e.Cancel = true;
            Hide();
        }

        private async void OnRetryConnect(object sender, RoutedEventArgs e)
        {
            try
            {
                await _viewModel.ReloadAsync();
            }
            catch (Exception ex)
            {
                // Routed through Shell.ReportError, which App sets to show its error box.
                Shell.ReportError(ex);
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                // Starts the reload without awaiting it. The key is marked handled so controls
                // below do not also act on F5.
                _ = _viewModel.ReloadAsync();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _viewModel.Screen != Screen.Job)
            {
                _viewModel.Screen = Screen.Job;
                e.Handled = true;
            }

            base.OnPreviewKeyDown(e);
        }
    }
}
