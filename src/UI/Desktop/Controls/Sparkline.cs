/*
 * Draws two line series, scaled from a fixed design space into the element's current size, each
 * time the element renders. OnRender calls Draw once per series. Draw maps every point by separate
 * horizontal and vertical factors, builds one unfilled, open StreamGeometry from them and strokes
 * it.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace UI.Desktop.Controls;

/// <summary>
/// Download and upload curves given in a 104x26 design space and scaled to the
/// element's size. Each series is a stroke-only polyline in its own brush; upload
/// is drawn first so download sits on top.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    /// <summary>
    /// Size of the design space; Draw multiplies point coordinates by ActualWidth and ActualHeight
    /// divided by these values.
    /// </summary>
    private const double SourceWidth = 104;
    private const double SourceHeight = 26;

    public static readonly DependencyProperty DownProperty = Register(nameof(Down), typeof(PointCollection));
    public static readonly DependencyProperty UpProperty = Register(nameof(Up), typeof(PointCollection));
    public static readonly DependencyProperty DownBrushProperty = Register(nameof(DownBrush), typeof(Brush));
    public static readonly DependencyProperty UpBrushProperty = Register(nameof(UpBrush), typeof(Brush));

    public PointCollection? Down
    {
        get => (PointCollection?)GetValue(DownProperty);
        set => SetValue(DownProperty, value);
    }

    public PointCollection? Up
    {
        get => (PointCollection?)GetValue(UpProperty);
        set => SetValue(UpProperty, value);
    }

    public Brush? DownBrush
    {
        get => (Brush?)GetValue(DownBrushProperty);
        set => SetValue(DownBrushProperty, value);
    }

    public Brush? UpBrush
    {
        get => (Brush?)GetValue(UpBrushProperty);
        set => SetValue(UpBrushProperty, value);
    }

    /// <summary>
    /// All four properties default to null and are marked AffectsRender, so setting any of them
    /// causes OnRender to run again.
    /// </summary>
    private static DependencyProperty Register(string name, Type type) =>
        DependencyProperty.Register(name, type, typeof(Sparkline),
            new FrameworkPropertyMetadata((object?)null, FrameworkPropertyMetadataOptions.AffectsRender));

    protected override void OnRender(DrawingContext context)
    {
        Draw(context, Up, UpBrush);
        Draw(context, Down, DownBrush);
    }

    private void Draw(DrawingContext context, PointCollection? points, Brush? brush)
    {
        // A series needs at least two points, a brush and a size above zero; otherwise only that
        // series is skipped and the other one still draws.
        if (points is null || points.Count < 2 || brush is null ||
            ActualWidth <= 0 || ActualHeight <= 0)
            return;

        // The axes scale independently, so the curve stretches to the element's aspect ratio: at
        // 208x13 the factors are 2 and 0.5, and (52, 26) maps to (104, 13).
        double scaleX = ActualWidth / SourceWidth;
        double scaleY = ActualHeight / SourceHeight;

        // Maps a collection point into this element's actual size.
        Point Map(Point point) =>
            new(point.X * scaleX, point.Y * scaleY);

        var geometry = new StreamGeometry();
        using (var builder = geometry.Open())
        {
            // isFilled and isClosed are false, so only the stroke appears and no line is drawn
            // back to the first point.
            builder.BeginFigure(Map(points[0]), false, false);
            for (int index = 1; index < points.Count; index++)
                builder.LineTo(Map(points[index]), true, true);
        }
        // Freezing makes the geometry read-only before it is handed to the drawing context.
        geometry.Freeze();

        // The 1.5 pen width is in element units and does not scale with the points.
        var pen = new Pen(brush, 1.5) { LineJoin = PenLineJoin.Round };
        context.DrawGeometry(null, pen, geometry);
    }
}
