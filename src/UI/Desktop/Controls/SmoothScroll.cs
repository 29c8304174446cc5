/*
 * Replaces mouse-wheel scrolling on a ScrollViewer with an eased glide when the attached IsEnabled
 * is set. Turning it on creates a ScrollState, stores it on the viewer and hooks that state's
 * wheel and scroll-changed handlers. Turning it off stops any running glide and unhooks the same
 * instance. Each wheel notch moves a target offset, and a handler on CompositionTarget.Rendering
 * pulls the real offset toward that target frame by frame until it lands, then detaches itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UI.Desktop.Controls;

public static class SmoothScroll
{
    // Sharpness is the reciprocal time constant: k*dt covers the same fraction
    // of the gap whatever the frame rate.
    private const double PixelsPerNotch = 110.0;
    /// <summary>
    /// At 60 fps dt is 1/60, so each frame covers 1 - e^(-16/60) of the remaining gap, about 23%.
    /// </summary>
    private const double Sharpness = 16.0;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(SmoothScroll),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Holds the per-viewer ScrollState, so turning the property off can unsubscribe the same
    /// delegates that were added.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(ScrollState), typeof(SmoothScroll));

    private static void OnIsEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // On anything other than a ScrollViewer the property has no effect.
        if (element is not ScrollViewer viewer)
            return;
        if ((bool)e.NewValue)
        {
            var state = new ScrollState(viewer);
            viewer.SetValue(StateProperty, state);
            viewer.PreviewMouseWheel += state.OnWheel;
            viewer.ScrollChanged += state.OnScrollChanged;
        }
        else if (viewer.GetValue(StateProperty) is ScrollState state)
        {
            state.Stop();
            viewer.PreviewMouseWheel -= state.OnWheel;
            viewer.ScrollChanged -= state.OnScrollChanged;
            viewer.ClearValue(StateProperty);
        }
    }

    private sealed class ScrollState(ScrollViewer viewer)
    {
        private ScrollViewer host = viewer;
        private double target;
        private bool animating;
        private bool settingOffset;
        private TimeSpan lastFrame;

        public void OnWheel(object? sender, MouseWheelEventArgs e)
        {
            // Leaves the event to default handling when it is already handled, when there is
            // nothing to scroll, or when a nested viewer under the pointer can still move in that
            // direction.
            if (e.Handled || host.ScrollableHeight <= 0 || InnerViewerCanScroll(e))
                return;
            // A new glide starts from the real offset; during a glide, further notches add to the
            // pending target, so fast spins accumulate.
            if (!animating)
                target = host.VerticalOffset;
            // A positive Delta means wheel up, so the target shrinks: from offset 300, a Delta of
            // 120 gives 190 and a Delta of -240 gives 520, each clamped to 0..ScrollableHeight.
            target = Math.Clamp(target - e.Delta / 120.0 * PixelsPerNotch, 0, host.ScrollableHeight);
            e.Handled = true;
            Start();
        }

        public void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (settingOffset)
                return;
            // Outside a glide, moves made by the scrollbar or keyboard resync the target; during a
            // glide the target is only clamped, in case the content has shrunk.
            if (!animating)
                target = host.VerticalOffset;
            else
                target = Math.Clamp(target, 0, host.ScrollableHeight);
        }

        private void Start()
        {
            if (animating)
                return;
            animating = true;
            // Zero marks the first frame, which OnFrame treats as a 1/60 s step.
            lastFrame = TimeSpan.Zero;
            CompositionTarget.Rendering += OnFrame;
        }

        public void Stop()
        {
            if (!animating)
                return;
            animating = false;
            CompositionTarget.Rendering -= OnFrame;
        }

        private void OnFrame(object? sender, EventArgs e)
        {
            // WPF can raise this more than once per refresh; skip repeats of the same frame.
            var now = ((RenderingEventArgs)e).RenderingTime;
            if (now == lastFrame)
                return;
            // dt is capped at 0.05 s, so after a stalled frame one step moves at most 1 - e^(-0.8)
            // of the gap, about 55%.
            var dt = lastFrame == TimeSpan.Zero ? 1.0 / 60.0 : Math.Min((now - lastFrame).TotalSeconds, 0.05);
            lastFrame = now;

            var current = host.VerticalOffset;
            var gap = target - current;
            // Within half a pixel it snaps exactly to target, which ends the exponential approach
            // and lets the equality check below stop the loop.
            var next = Math.Abs(gap) < 0.5
                ? target
                : current + gap * (1 - Math.Exp(-Sharpness * dt));
            // OnScrollChanged returns early while this flag is set.
            settingOffset = true;
            host.ScrollToVerticalOffset(next);
            settingOffset = false;
            if (next == target)
                Stop();
        }

        private bool InnerViewerCanScroll(MouseWheelEventArgs e)
        {
            // Walks up from the element under the pointer and stops at the host, so only viewers
            // nested inside it are checked.
            for (DependencyObject? node = e.OriginalSource as DependencyObject;
                 node != null && node != host;
                 node = Parent(node))
            {
                if (node is ScrollViewer viewer && viewer.ScrollableHeight > 0)
                {
                    var up = e.Delta > 0;
                    // Wheel up needs room above and wheel down needs room below; an inner viewer
                    // already at that end lets the outer one take over.
                    if (up ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight)
                        return true;
                }
            }
            return false;
        }

        // Content elements such as Run have no visual parent, so they walk the logical tree.
        private static DependencyObject? Parent(DependencyObject node) =>
            node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
    }
}
