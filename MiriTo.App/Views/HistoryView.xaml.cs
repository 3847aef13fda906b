/*
 * Code-behind for the run history screen. It keeps the filter radio buttons in step with
 * MainViewModel.HistoryFilter and opens the run-details and restore dialogs for the run carried in
 * each element's Tag. The view depends on an inherited MainViewModel data context.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiriTo.App.Dialogs;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;

namespace MiriTo.App.Views
{
    /// <summary>Every run MiriTo has made, filterable and linking out to each run's log.</summary>
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// Set while a filter button is being synced from the model, so its Checked event does not
        /// write the same value back.
        /// </summary>
        private bool _suppress;

        public HistoryView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A direct cast, so a data context of any other type throws here.
        /// </summary>
        private MainViewModel Model => (MainViewModel)DataContext;

        private void OnFilterLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton { Content: string label } button)
            {
                _suppress = true;
                // The button's string Content doubles as the filter value, so the label and
                // HistoryFilter must match exactly.
                button.IsChecked = label == Model.HistoryFilter;
                _suppress = false;
            }
        }

        private void OnFilterChecked(object sender, RoutedEventArgs e)
        {
            if (_suppress || sender is not RadioButton { Content: string label })
            {
                return;
            }

            Model.HistoryFilter = label;
        }

        private void OnOpenRunLog(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { Tag: RunDto run })
            {
                DialogHost.ShowRunDetails(Window.GetWindow(this), Model, run);
            }
        }

        /// <summary>
        /// Starts a restore of this run. <c>Tag</c> carries the run; a run whose job has
        /// since been deleted cannot be restored and says so outright.
        /// </summary>
        private void OnRestore(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: RunDto run })
            {
                return;
            }

            // Looks the job up in the model's loaded job list. When no job matches, the run is
            // treated as belonging to a deleted job.
            JobDto? job = Model.Jobs.FirstOrDefault(j => j.Id == run.JobId);
            if (job is null)
            {
                System.Windows.MessageBox.Show(
                    "The job this backup belonged to no longer exists, so MiriTo cannot rebuild its restore chain.",
                    "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogHost.ShowRestore(Window.GetWindow(this), Model, job, run);
        }
    }
}
