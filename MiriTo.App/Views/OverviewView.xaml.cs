using System.Windows;
using System.Windows.Controls;
using MiriTo.App.ViewModels;

namespace MiriTo.App.Views
{
    /// <summary>
    /// The overview page.
    /// </summary>
    public partial class OverviewView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Has no behaviour beyond loading its markup, which binds what MainViewModel computes.
        /// </summary>
        public OverviewView() { InitializeComponent(); }
    }
}
