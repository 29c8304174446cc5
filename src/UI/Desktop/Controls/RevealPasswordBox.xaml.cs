/*
 * Keeps a masked password box and a plain text box holding the same text, with a toggle that swaps
 * which one is visible. An edit on either side is copied into the other while the syncing flag is
 * set, so the copy's own change event returns early instead of echoing back. After each copy the
 * hint is refreshed and PasswordChanged is raised once. SetPassword and Clear write both sides the
 * same way, and Clear also returns to the masked view. Field supplies a Placeholder attached
 * property that defaults to an empty string.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace UI.Desktop.Controls;

public static class Field
{
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder", typeof(string), typeof(Field),
            new FrameworkPropertyMetadata(string.Empty));

    public static string GetPlaceholder(DependencyObject element) =>
        (string)element.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(DependencyObject element, string value) =>
        element.SetValue(PlaceholderProperty, value);
}

public partial class RevealPasswordBox : UserControl
{
    /// <summary>
    /// Changing the placeholder re-runs UpdateHint, so the hint text follows the new value at once.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(
            nameof(Placeholder), typeof(string), typeof(RevealPasswordBox),
            new PropertyMetadata(string.Empty, (d, _) => ((RevealPasswordBox)d).UpdateHint()));

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>
    /// True while this control writes one box from the other; both change handlers return early
    /// while it is set, so the text is not copied back and PasswordChanged is not raised a second
    /// time.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Which box is visible; Password and FocusInput read or focus whichever side this selects.
    /// </summary>
    private bool revealed;

    public RevealPasswordBox()
    {
        InitializeComponent();
        // Needed for the first render, because the property callback does not run while the
        // placeholder keeps its default value.
        UpdateHint();
    }

    /// <summary>The in-field hint tracks the placeholder and hides once text is typed.</summary>
    private void UpdateHint()
    {
        Hint.Text = Placeholder;
        // Both boxes hold the same text, so the masked length is correct even while the plain box
        // is the one showing.
        Hint.Visibility = Masked.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The current text, whichever side of the reveal holds it.</summary>
    public string Password => revealed ? Plain.Text : Masked.Password;

    /// <summary>Fires for every keystroke, for Clear() and for SetPassword with a new value.</summary>
    public event EventHandler? PasswordChanged;

    public void FocusInput()
    {
        if (revealed)
            Plain.Focus();
        else
            Masked.Focus();
    }

    public void SetPassword(string value)
    {
        // An unchanged value returns here, so no event is raised.
        if (Password == value)
            return;
        syncing = true;
        Masked.Password = value;
        Plain.Text = value;
        syncing = false;
        UpdateHint();
        PasswordChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        syncing = true;
        Masked.Clear();
        Plain.Clear();
        syncing = false;
        // Drops back to the masked view without taking focus.
        SetRevealed(false, false);
        UpdateHint();
        // Raised even when both boxes were already empty.
        PasswordChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Toggle_Click(object sender, RoutedEventArgs e) => SetRevealed(!revealed, true);

    private void SetRevealed(bool reveal, bool moveFocus)
    {
        revealed = reveal;
        Masked.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
        Plain.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
        var label = reveal ? "Hide password" : "Show password";
        Toggle.ToolTip = label;
        AutomationProperties.SetName(Toggle, label);
        EyeIcon.Data = (System.Windows.Media.Geometry)FindResource(reveal ? "I.EyeClosed" : "I.Eye");
        EyeIcon.Brush = (System.Windows.Media.Brush)FindResource(reveal ? "Signal" : "Ink2");
        if (!moveFocus)
            return;
        if (reveal)
        {
            Plain.Focus();
            // Puts the caret after the last character instead of at the start.
            Plain.CaretIndex = Plain.Text.Length;
        }
        else
        {
            Masked.Focus();
        }
    }

    private void Masked_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (syncing)
            return;
        syncing = true;
        Plain.Text = Masked.Password;
        syncing = false;
        UpdateHint();
        PasswordChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Plain_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (syncing)
            return;
        syncing = true;
        Masked.Password = Plain.Text;
        syncing = false;
        UpdateHint();
        PasswordChanged?.Invoke(this, EventArgs.Empty);
    }
}
