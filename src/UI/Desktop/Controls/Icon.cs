using System;
using System.Windows;
using System.Windows.Media;

namespace UI.Desktop.Controls;

/// <summary>
/// A one-path glyph: the geometry is filled with the brush and scaled, keeping its proportions,
/// to the element's size, which is 16x16 unless set otherwise.
/// </summary>
public sealed class Icon : FrameworkElement
{
    private const double DefaultSize = 16;

    public static readonly DependencyProperty DataProperty = Register(nameof(Data), typeof(Geometry));
    public static readonly DependencyProperty BrushProperty = Register(nameof(Brush), typeof(Brush));

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public Brush? Brush
    {
        get => (Brush?)GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    private static DependencyProperty Register(string name, Type type) =>
        DependencyProperty.Register(name, type, typeof(Icon),
            new FrameworkPropertyMetadata((object?)null, FrameworkPropertyMetadataOptions.AffectsRender));

    protected override Size MeasureOverride(Size availableSize) => new(
        double.IsNaN(Width) ? DefaultSize : Width,
        double.IsNaN(Height) ? DefaultSize : Height);

    protected override void OnRender(DrawingContext context)
    {
        Geometry? data = Data;
        // Nothing to draw without a shape, a brush and some size.
        if (data is null || Brush is null || data.Bounds.IsEmpty
            || data.Bounds.Width <= 0 || data.Bounds.Height <= 0 || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        Rect bounds = data.Bounds;
        double scale = Math.Min(ActualWidth / bounds.Width, ActualHeight / bounds.Height);
        // Centred in whichever direction has room to spare.
        double left = (ActualWidth - bounds.Width * scale) / 2 - bounds.X * scale;
        double top = (ActualHeight - bounds.Height * scale) / 2 - bounds.Y * scale;
        context.PushTransform(new MatrixTransform(scale, 0, 0, scale, left, top));
        context.DrawGeometry(Brush, null, data);
        context.Pop();
    }
}
