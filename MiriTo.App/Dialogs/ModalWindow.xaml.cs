using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MiriTo.Core.Diagnostics;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Base for the dialogs — a borderless, transparent <see cref="Window"/> that carries a white
/// card with a drop shadow, can be dragged by anything that is not a text box and closes on Escape.
/// </summary>
public class ModalWindow : Window
{
    private bool _shownAsDialog;
    private bool _closed;
    private bool _fitting;

    /// <summary>Breathing room kept between a dialog and the edge of the screen.</summary>
    private const double ScreenMargin = 12;

    protected ModalWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.Height;
        FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["UiFont"];
        // A safety net for whatever the work-area fit below can still not reach.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        MaxWidth = SystemParameters.WorkArea.Width - 40;

        MouseLeftButtonDown += (_, e) =>
        {
            // Drags start from anything except text boxes, so selecting text in a field never
            // moves the window.
            if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
            {
                DragMove();
            }
        };

        HookWorkAreaFit();
    }

    /// <summary>
    /// Keeps a dialog within the work area of the screen it is on, so its buttons stay reachable
    /// even when the dialog is larger than that screen. The WinForms screen reports physical
    /// pixels, so the limits are converted through <c>CompositionTarget.TransformFromDevice</c>;
    /// until the window has a handle, nothing changes.
    /// </summary>
    private void HookWorkAreaFit()
    {
        Loaded += (_, _) => FitToWorkArea();
        SizeChanged += (_, _) => FitToWorkArea();
    }

    private void FitToWorkArea()
    {
        // Setting MaxHeight, Top or Left raises SizeChanged again. This flag stops that from
        // re-entering the fit and looping.
        if (_fitting) return;
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        var source = System.Windows.Interop.HwndSource.FromHwnd(handle);
        var device = source?.CompositionTarget;
        if (device == null) return;

        _fitting = true;
        try
        {
            // Screen.FromHandle picks the monitor the window is actually on, so the fit follows
            // the dialog across screens.
            var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
            // WorkingArea is in device pixels and Top, Left and sizes are in WPF units. For
            // example, at 150% scaling, a 1080-pixel-high area becomes 720 units.
            var toDevice = device.TransformFromDevice;
            var screenTL = toDevice.Transform(new System.Windows.Point(area.Left, area.Top));
            var screenBR = toDevice.Transform(new System.Windows.Point(area.Right, area.Bottom));

            // The 24 equals twice ScreenMargin, so a dialog at its maximum size still fits between
            // the margins on both sides.
            MaxHeight = screenBR.Y - screenTL.Y - 24;
            MaxWidth = screenBR.X - screenTL.X - 24;
            // UpdateLayout applies the new limits first, so ActualHeight and ActualWidth below
            // reflect the clamped size.
            UpdateLayout();

            // Pull the bottom edge back on screen first, then the top edge, so the title bar
            // never ends up above the work area.
            if (Top + ActualHeight > screenBR.Y - ScreenMargin) Top = screenBR.Y - ScreenMargin - ActualHeight;
            if (Top < screenTL.Y + ScreenMargin) Top = screenTL.Y + ScreenMargin;
            if (Left + ActualWidth > screenBR.X - ScreenMargin) Left = screenBR.X - ScreenMargin - ActualWidth;
            if (Left < screenTL.X + ScreenMargin) Left = screenTL.X + ScreenMargin;
        }
        catch (Exception ex)
        {
            AppLog.Debug("Could not fit " + GetType().Name + " to the work area: " + ex.Message);
        }
        finally
        {
            _fitting = false;
        }
    }

    /// <summary>Shows as a modal dialog and returns DialogResult.</summary>
    public new bool? ShowDialog()
    {
        // The flag records a modal show because setting DialogResult on a window that was opened
        // with Show throws.
        _shownAsDialog = true;
        return base.ShowDialog();
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        base.OnClosed(e);
    }

    /// <summary>
    /// Closes the dialog, exposing <paramref name="result"/> as the window's DialogResult
    /// when the dialog was shown via ShowDialog.
    /// </summary>
    protected void CloseWith(bool result)
    {
        // Once the window has closed, it must not be touched again, so repeated close requests do
        // nothing.
        if (_closed) return;
        if (_shownAsDialog)
        {
            // DialogResult can still throw while the window is already closing. The close goes
            // ahead regardless.
            try { DialogResult = result; }
            catch (InvalidOperationException ex)
            {
                AppLog.Debug("Ignored DialogResult on a closing window: " + ex.Message);
            }
        }
        Close();
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            OnCancelRequested();
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }

    protected virtual void OnCancelRequested() => CloseWith(false);

    /// <summary>
    /// The window itself is transparent, so whatever a dialog's markup puts in it is laid on the
    /// card; markup that already draws its own card (the Card style) is left as it is.
    /// </summary>
    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        if (newContent is not UIElement element || newContent is Border { Effect: DropShadowEffect }
            || (newContent is Border border && border.Style is { } style && ReferenceEquals(style, TryFindResource("Card"))))
        {
            return;
        }
        // The content leaves the window before the card takes it, as an element has one parent.
        Content = null;
        Content = Card(element, double.NaN);
    }

    /// <summary>Wraps <paramref name="content"/> in the standard white card with a drop shadow.</summary>
    protected static Border Card(UIElement content, double width)
    {
        return new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(24, 22, 24, 22),
            Width = width,
            Margin = new Thickness(24),
            Child = content,
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 12, Opacity = 0.28, Color = System.Windows.Media.Color.FromRgb(10, 20, 40) }
        };
    }
}
