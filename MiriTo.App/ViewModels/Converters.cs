/*
 * WPF value converters for view bindings that turn a value into a visibility, a bar height in
 * pixels or the status word shown in the Runs grid. Each is one-way: ConvertBack returns
 * Binding.DoNothing, so the binding leaves the source untouched.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MiriTo.Contracts;

namespace MiriTo.App.ViewModels;

/// <summary>Bool (or any non-null) → Visible / Collapsed, with optional invert.</summary>
public sealed class BoolToVisibility : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Bool is tested first, then null, blank string, zero int and empty collection count as
        // hidden; any other non-null object counts as visible.
        var visible = value switch
        {
            bool b => b,
            null => false,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i != 0,
            System.Collections.ICollection c => c.Count > 0,
            _ => true,
        };

        if (Invert)
        {
            visible = !visible;
        }

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>0..1 share → pixel height for a 120px-tall plot, with a 3px floor so a small non-zero share still shows.</summary>
public sealed class BarHeightConverter : IValueConverter
{
    private const double PlotHeight = 120;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-double, NaN or infinite input becomes 0, and the share is clamped to 0..1, so the
        // height never leaves 0..120.
        var share = value is double d && double.IsFinite(d) ? Math.Clamp(d, 0, 1) : 0;
        var height = share * PlotHeight;
        // A share of 0.01 gives 1.2px and is raised to 3px; a share of exactly 0 stays 0.
        return share > 0 && height < 3 ? 3d : height;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>A run outcome → the word the Runs grid shows.</summary>
public sealed class JobStatusTextConverter : IValueConverter
{
    /// <summary>
    /// Succeeded is shown as "Healthy"; any other value, including a non-RunStatus input, shows a
    /// dash.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is RunStatus status
        ? status switch
        {
            RunStatus.Succeeded => "Healthy",
            RunStatus.Warning => "Warning",
            RunStatus.Running => "Running",
            RunStatus.Failed => "Failed",
            RunStatus.Cancelled => "Cancelled",
            _ => "—",
        }
        : "—";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
