using System.Collections.Generic;
using System.Windows;

namespace UI.Desktop.Controls;

/// <summary>
/// Themed replacement for MessageBox, so choices match the UI and on-screen text
/// stays in the app's voice. Use Ask for yes/no questions, Inform for one-button
/// notices; both sit over the owning window.
/// </summary>
public partial class ThemedDialog : Window
{
    /// <summary>
    /// This stays false unless Yes is clicked, so closing the window any other way counts as No.
    /// </summary>
    private bool answer;

    private ThemedDialog() => InitializeComponent();

    /// <summary>
    /// Yes/no question. defaultYes makes Yes the primary button for confirmations
    /// (no harm done); the default keeps Yes secondary so an accidental Enter
    /// takes the safe choice.
    /// </summary>
    public static bool Ask(Window? owner, string title, string heading, IReadOnlyList<string> body,
        string yes = "Yes", string no = "No", bool defaultYes = false)
    {
        var dialog = Create(owner, title, heading, body);
        dialog.YesButton.Content = yes;
        dialog.NoButton.Content = no;
        if (defaultYes)
        {
            dialog.YesButton.IsDefault = true;
        }
        else
        {
            // The styles are swapped so No gets the primary look as well as Enter.
            dialog.NoButton.Style = (Style)dialog.FindResource("BtnPrimary");
            dialog.YesButton.Style = (Style)dialog.FindResource("BtnSecondaryMd");
            dialog.NoButton.IsDefault = true;
        }
        // ShowDialog blocks until a button handler calls Close.
        dialog.ShowDialog();
        return dialog.answer;
    }

    /// <summary>One-button notice.</summary>
    public static void Inform(Window? owner, string title, string message)
    {
        var dialog = Create(owner, title, message, System.Array.Empty<string>());
        dialog.NoButton.Visibility = Visibility.Collapsed;
        dialog.YesButton.Content = "OK";
        dialog.YesButton.IsDefault = true;
        // OK is both default and cancel, so Enter and Esc both dismiss the notice.
        dialog.YesButton.IsCancel = true;
        dialog.ShowDialog();
    }

    private static ThemedDialog Create(Window? owner, string title, string heading, IReadOnlyList<string> body)
    {
        var dialog = new ThemedDialog();
        dialog.TitleText.Text = title;
        dialog.HeadingText.Text = heading;
        // A blank or whitespace-only heading hides its block, not leaving an empty gap.
        dialog.HeadingText.Visibility = string.IsNullOrWhiteSpace(heading)
            ? Visibility.Collapsed : Visibility.Visible;
        dialog.BodyLines.ItemsSource = body;
        // Without an explicit owner, the dialog falls back to the main window, if there is one.
        owner ??= Application.Current?.MainWindow;
        // An owner must already be shown before it can be set as Owner. The dialog then covers the
        // owner so its translucent backdrop dims it.
        if (owner is not null && owner.IsLoaded)
        {
            // A maximized owner reports its restored bounds, so the dialog
            // covers the work area instead of those bounds.
            dialog.Owner = owner;
            var maximized = owner.WindowState == WindowState.Maximized;
            dialog.Left = maximized ? SystemParameters.WorkArea.Left : owner.Left;
            dialog.Top = maximized ? SystemParameters.WorkArea.Top : owner.Top;
            dialog.Width = maximized ? SystemParameters.WorkArea.Width : owner.ActualWidth;
            dialog.Height = maximized ? SystemParameters.WorkArea.Height : owner.ActualHeight;
        }
        else
        {
            // With no usable owner, a fixed-size dialog is centred on the screen.
            dialog.Width = 480;
            dialog.Height = 420;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return dialog;
    }

    private void Yes_Click(object sender, RoutedEventArgs e) { answer = true; Close(); }

    private void No_Click(object sender, RoutedEventArgs e) { answer = false; Close(); }
}
