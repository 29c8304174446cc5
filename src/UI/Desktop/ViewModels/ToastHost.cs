using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace UI.Desktop.ViewModels;

/// <summary>
/// The dashboard's short notices. Each one stays on screen for a few seconds and then goes by
/// itself. Used from the UI thread only, like the dashboard that owns it.
/// </summary>
public sealed class ToastHost
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(6);

    public ObservableCollection<Toast> Items { get; } = [];

    /// <summary>
    /// Raised for every notice, so the window can pass it on to the tray while it is hidden.
    /// </summary>
    public event EventHandler<Toast>? Shown;

    public void Success(string title, string message) => Show(ToastKind.Success, title, message);

    public void Error(string title, string message) => Show(ToastKind.Error, title, message);

    public void Info(string title, string message) => Show(ToastKind.Info, title, message);

    private void Show(ToastKind kind, string title, string message)
    {
        var toast = new Toast(kind, title, message);
        Items.Add(toast);
        Shown?.Invoke(this, toast);

        // One timer per notice, stopped by its own tick, so notices leave in the order they came.
        var timer = new DispatcherTimer { Interval = Lifetime };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Items.Remove(toast);
        };
        timer.Start();
    }
}

/// <summary>
/// One notice. An empty message shows the title alone.
/// </summary>
public sealed record Toast(ToastKind Kind, string Title, string Message);
