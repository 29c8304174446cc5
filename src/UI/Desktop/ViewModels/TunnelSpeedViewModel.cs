using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Service.Host.Monitoring;

namespace UI.Desktop.ViewModels;

/// <summary>
/// The speed chart: the shared devices' traffic through the tunnel, sampled once a second by a
/// ThroughputMeter and drawn by the Sparkline in its 104x26 design space.
/// </summary>
public sealed class TunnelSpeedViewModel : INotifyPropertyChanged
{
    private const double ChartWidth = 104;
    private const double ChartHeight = 26;

    private readonly ThroughputMeter meter = new();
    private readonly Stopwatch sinceLastSample = Stopwatch.StartNew();
    private long bytesDown;
    private long bytesUp;
    private string? tunnelName;
    private int? latencyMs;

    public TunnelSpeedViewModel(Dispatcher dispatcher)
    {
        // Samples on the given dispatcher, so the points are built on the thread that draws them.
        // The timer starts at once, and the dispatcher keeps it alive while it runs.
        _ = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Sample(), dispatcher);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string TunnelName => tunnelName ?? "No tunnel";

    public string DownText => ThroughputMeter.Format(meter.Current.DownBitsPerSecond);

    public string UpText => ThroughputMeter.Format(meter.Current.UpBitsPerSecond);

    public string SessionText =>
        $"{ThroughputMeter.FormatBytes(meter.SessionDownBytes)} down · {ThroughputMeter.FormatBytes(meter.SessionUpBytes)} up";

    public string LatencyText => latencyMs is { } ms ? $"{ms} ms" : "not measured";

    public PointCollection Down { get; private set; } = [];

    public PointCollection Up { get; private set; } = [];

    /// <summary>
    /// The tunnel being shared, or null when none is: the chart starts again with each tunnel.
    /// </summary>
    public void SetTunnel(string? name)
    {
        if (name == tunnelName)
        {
            return;
        }

        tunnelName = name;
        meter.Reset();
        Raise();
    }

    public void SetLatency(int? ms)
    {
        latencyMs = ms;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatencyText)));
    }

    /// <summary>The devices' byte counters, summed; the next sample takes its rate from them.</summary>
    public void SetClientTotals(long down, long up)
    {
        bytesDown = down;
        bytesUp = up;
    }

    private void Sample()
    {
        if (tunnelName is null)
        {
            return;
        }

        // The devices' totals are what the tunnel carried for them. Nothing here counts traffic
        // relayed for this PC itself, so those counters stay at zero.
        meter.Record(bytesDown, bytesUp, 0, 0, sinceLastSample.Elapsed);
        sinceLastSample.Restart();
        Raise();
    }

    private void Raise()
    {
        Down = Points(sample => sample.DownBitsPerSecond);
        Up = Points(sample => sample.UpBitsPerSecond);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// The newest sample sits at the right edge; a full meter spans the width.
    /// </summary>
    private PointCollection Points(Func<ThroughputSample, double> rate)
    {
        ThroughputSample[] samples = meter.Samples.ToArray();
        double scale = meter.ScaleBitsPerSecond;
        double step = ChartWidth / (ThroughputMeter.Capacity - 1);
        var points = new PointCollection(samples.Select((sample, index) => new Point(
            ChartWidth - (samples.Length - 1 - index) * step,
            ChartHeight - Math.Min(1, rate(sample) / scale) * ChartHeight)));
        points.Freeze();
        return points;
    }
}
