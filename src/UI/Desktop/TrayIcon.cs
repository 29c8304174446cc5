using Forms = System.Windows.Forms;

namespace UI.Desktop;

/// <summary>
/// Windows' notification area: an icon with a context menu, balloon notifications, and a
/// left click that brings the window back. The icon stays visible only while it is pinned;
/// a notification shows it for as long as its balloon is up.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon icon;
    private bool pinned;

    public TrayIcon()
    {
        // The .exe's own embedded icon.
        icon = new Forms.NotifyIcon
        {
            Text = "TetherNode",
            Icon = Environment.ProcessPath is { } path
                ? System.Drawing.Icon.ExtractAssociatedIcon(path)
                : null
        };

        icon.ContextMenuStrip = new Forms.ContextMenuStrip();
        icon.ContextMenuStrip.Items.Add("Open TetherNode", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        icon.ContextMenuStrip.Items.Add("Quit TetherNode", null, (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty));

        icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                OpenRequested?.Invoke(this, EventArgs.Empty);
            }
        };

        // Clicking the balloon itself is the same as clicking the icon.
        icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);

        // Once the balloon is gone, the icon stays only if it is pinned.
        icon.BalloonTipClosed += (_, _) => icon.Visible = pinned;
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? QuitRequested;

    /// <summary>
    /// Whether the icon stays in the notification area.
    /// </summary>
    public bool Pinned
    {
        get => pinned;
        set
        {
            pinned = value;
            // Takes effect at once, even while a balloon is up.
            icon.Visible = value;
        }
    }

    /// <summary>
    /// Sets the text shown while the pointer rests on the icon. Windows takes at most 127
    /// characters and a longer text throws, so the rest is cut off.
    /// </summary>
    public void SetHoverText(string text) => icon.Text = text.Length > 127 ? text[..127] : text;

    /// <summary>
    /// Shows a balloon notification with a title and a short message.
    /// </summary>
    public void Notify(string title, string message)
    {
        // A notification shows the icon even when unpinned. BalloonTipClosed hides it again
        // afterwards.
        icon.Visible = true;
        // The timeout is in milliseconds, here 8 seconds. ToolTipIcon.None leaves out the standard
        // info and warning glyphs.
        icon.ShowBalloonTip(8000, title, message, Forms.ToolTipIcon.None);
    }

    public void Dispose()
    {
        // Hidden before disposing so the icon leaves the notification area at once.
        icon.Visible = false;
        icon.Dispose();
    }
}
