using System.Globalization;
using System.Windows.Data;

namespace MiriTo.App.ViewModels;

/// <summary>A UTC time → the console's "Today 22:00" wording (<see cref="Format.When"/>), "Never" for none.</summary>
public sealed class WhenConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Format.When(value as DateTime?);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
