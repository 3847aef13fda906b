using System.Windows;
using System.Windows.Controls;

namespace MiriTo.App.Controls;

/// <summary>
/// A password box with an eye to show it while it's being typed.
///
/// Masked by default, like everything else; the reveal shows just this field's value and hides itself again
/// when the window loses activation — a stray "show whatever was last typed" toggle is the thing that leaks.
///
/// The value lives in a single <see cref="PasswordBox"/>; the plain <see cref="TextBox"/> is only ever showing
/// the same characters while revealed. Copying back and forth on each keystroke is what lets revealing a
/// half-typed value work without losing the caret.
/// </summary>
public partial class PasswordField : UserControl
{
    private bool _syncing;
    private Window? _window;

    public PasswordField()
    {
        InitializeComponent();

        // Go back to masked whenever the window this field sits in is deactivated.
        Loaded += (_, _) =>
        {
            if (Window.GetWindow(this) is { } window)
            {
                // Looked up on Loaded because the field has no window before then; Unloaded
                // removes the same handler.
                _window = window;
                window.Deactivated += OnWindowDeactivated;
            }
        };
        Unloaded += (_, _) =>
        {
            if (_window is { } window)
            {
                window.Deactivated -= OnWindowDeactivated;
                _window = null;
            }
        };
    }

    private void OnWindowDeactivated(object? sender, EventArgs e) => Reveal(false);

    /// <summary>Raised when the value is typed into either box; setting <see cref="Password"/> does not raise it.</summary>
    public event RoutedEventHandler? PasswordChanged;

    public string Password
    {
        get
        {
            // While revealed the plain box is authoritative — it was typed into last, and it stays
            // in sync anyway.
            return IsRevealed ? Plain.Text : Masked.Password;
        }
        set
        {
            // Suppresses PasswordChanged while the value is set from code, matching the event's
            // documented rule.
            _syncing = true;
            try
            {
                // Null is stored as an empty string, so Password never returns null.
                Masked.Password = value ?? "";
                if (IsRevealed)
                {
                    Plain.Text = value ?? "";
                }
            }
            finally
            {
                _syncing = false;
            }
        }
    }

    public bool IsRevealed => Plain.Visibility == Visibility.Visible;

    /// <summary>Puts the caret in whichever box is showing.</summary>
    public bool Focus() => IsRevealed ? Plain.Focus() : Masked.Focus();

    private void OnMaskedChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }
        PasswordChanged?.Invoke(this, e);
    }

    private void OnPlainChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }
        _syncing = true;
        try
        {
            // Copies each keystroke in the plain box back into the masked one, so hiding again
            // keeps the same value.
            Masked.Password = Plain.Text;
        }
        finally
        {
            _syncing = false;
        }
        PasswordChanged?.Invoke(this, e);
    }

    private void OnToggleReveal(object sender, RoutedEventArgs e) => Reveal(!IsRevealed);

    private void Reveal(bool show)
    {
        // A repeat request is ignored, so deactivation while already masked doesn't move focus.
        if (show == IsRevealed)
        {
            return;
        }

        _syncing = true;
        try
        {
            if (show)
            {
                Plain.Text = Masked.Password;
                Plain.Visibility = Visibility.Visible;
                Masked.Visibility = Visibility.Collapsed;
            }
            else
            {
                Masked.Password = Plain.Text;
                // Cleared on hide so the shown text doesn't stay in the hidden box.
                Plain.Text = "";
                Plain.Visibility = Visibility.Collapsed;
                Masked.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _syncing = false;
        }

        RevealGlyph.Text = show ? "\uED1A" /* Hide */ : "\uE7B3" /* View */;
        RevealButton.ToolTip = show ? "Hide the password" : "Show the password";

        if (show)
        {
            Plain.Focus();
            // Puts the caret at the end so typing continues after the revealed characters.
            Plain.CaretIndex = Plain.Text.Length;
        }
        else
        {
            Masked.Focus();
        }
    }
}
