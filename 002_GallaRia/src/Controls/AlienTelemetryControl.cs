/*
 * Paints a decorative WPF overlay: a faint hexagon grid, a scan band that sweeps downward, pulsing
 * and rotating orbit ellipses with markers, and four corner brackets. All drawing happens in
 * OnRender. The grid is built once into a frozen DrawingGroup and rebuilt only when the element's
 * size changes. The callers drive animation by calling AdvanceAnimation, which adds to a private
 * clock and forces a redraw. Progress and Intensity are dependency properties, and changing either
 * one also triggers a redraw.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace GallaRia.Controls;

public sealed class AlienTelemetryControl : FrameworkElement
{
    /// <summary>
    /// No range is enforced on set. At draw time the value is clamped to 0..100 and mapped to a
    /// full turn around the outer ellipse.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(
            nameof(Progress),
            typeof(double),
            typeof(AlienTelemetryControl),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to 1. It is clamped to 0..1 only when it scales the grid's opacity.
    /// </summary>
    public static readonly DependencyProperty IntensityProperty =
        DependencyProperty.Register(
            nameof(Intensity),
            typeof(double),
            typeof(AlienTelemetryControl),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Frozen brushes and pens are read-only, so all instances can share these statics.
    /// </summary>
    private static readonly Brush GridBrush = Freeze(new SolidColorBrush(Color.FromArgb(28, 34, 230, 255)));
    private static readonly Brush CyanBrush = Freeze(new SolidColorBrush(Color.FromArgb(210, 34, 230, 255)));
    private static readonly Brush VioletBrush = Freeze(new SolidColorBrush(Color.FromArgb(190, 169, 140, 255)));
    private static readonly Brush GreenBrush = Freeze(new SolidColorBrush(Color.FromArgb(180, 67, 255, 185)));
    private static readonly Pen GridPen = Freeze(new Pen(GridBrush, 0.72));
    private static readonly Pen CyanPen = Freeze(new Pen(CyanBrush, 1.25));
    private static readonly Pen VioletPen = Freeze(new Pen(VioletBrush, 1.05) { DashStyle = new DashStyle([7, 9], 0) });
    private static readonly Pen GreenPen = Freeze(new Pen(GreenBrush, 0.9) { DashStyle = new DashStyle([2, 11], 0) });

    /// <summary>
    /// The grid is cached together with the size it was built for, and that size is compared on
    /// each render.
    /// </summary>
    private DrawingGroup? cachedGrid;
    private double cachedWidth;
    private double cachedHeight;
    /// <summary>
    /// Seconds added up by AdvanceAnimation. It is never reset, and it drives the scanner, the
    /// pulse and both rotations.
    /// </summary>
    private double animationTime;

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public double Intensity
    {
        get => (double)GetValue(IntensityProperty);
        set => SetValue(IntensityProperty, value);
    }

    public void AdvanceAnimation(double elapsedSeconds)
    {
        // A long stall advances the clock by at most 0.05 s; for example, elapsedSeconds = 2 adds
        // 0.05. A negative value adds nothing.
        animationTime += Math.Clamp(elapsedSeconds, 0d, 0.05d);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // If either dimension is under 80 units, nothing is drawn at all.
        if (ActualWidth < 80 || ActualHeight < 80)
        {
            return;
        }

        EnsureGrid();
        // Grid opacity runs from 0.36 at Intensity 0 to 0.64 at Intensity 1. For example, 0.5
        // gives 0.36 + 0.14 = 0.50.
        drawingContext.PushOpacity(0.36 + Math.Clamp(Intensity, 0d, 1d) * 0.28);
        drawingContext.DrawDrawing(cachedGrid!);
        drawingContext.Pop();

        // The center sits slightly above the middle. The radius is 30% of the shorter side, so
        // 800×600 gives 180.
        var center = new Point(ActualWidth * 0.5, ActualHeight * 0.47);
        var radius = Math.Min(ActualWidth, ActualHeight) * 0.30;
        DrawScanner(drawingContext);
        DrawOrbitalTelemetry(drawingContext, center, radius);
        DrawCornerReticles(drawingContext);
    }

    private void EnsureGrid()
    {
        // The 1-unit tolerance keeps sub-pixel layout changes from rebuilding the grid.
        if (cachedGrid is not null &&
            Math.Abs(cachedWidth - ActualWidth) < 1d &&
            Math.Abs(cachedHeight - ActualHeight) < 1d)
        {
            return;
        }

        cachedWidth = ActualWidth;
        cachedHeight = ActualHeight;

        var group = new DrawingGroup();
        using (var context = group.Open())
        {
            var radius = 24.0;
            // These are pointy-top hexagons of width √3·24 ≈ 41.57. A row pitch of 36 (1.5·radius)
            // plus a half-width shift on odd rows makes them tessellate. Starting loops at -1 and
            // running 2 past the edge covers the borders.
            var xStep = Math.Sqrt(3d) * radius;
            var yStep = 36.0;
            for (var row = -1; row < ActualHeight / yStep + 2; row++)
            {
                var offset = row % 2 == 0 ? 0 : xStep / 2;
                for (var column = -1; column < ActualWidth / xStep + 2; column++)
                {
                    var center = new Point((column * xStep) + offset, row * yStep);
                    context.DrawGeometry(null, GridPen, CreateHexagon(center, radius));
                }
            }
        }

        group.Freeze();
        cachedGrid = group;
    }

    private void DrawScanner(DrawingContext drawingContext)
    {
        // The position cycles from -0.08 to 1.08 of the height every 1.16/0.115 ≈ 10.1 s, so the
        // line enters above the top and leaves below the bottom.
        var normalized = ((animationTime * 0.115) % 1.16) - 0.08;
        var y = ActualHeight * normalized;
        var scanner = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        scanner.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        scanner.GradientStops.Add(new GradientStop(Color.FromArgb(12, 34, 230, 255), 0.25));
        scanner.GradientStops.Add(new GradientStop(Color.FromArgb(84, 34, 230, 255), 0.86));
        scanner.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        // The band spans y-90 to y+10. Gradient offsets are relative to this rectangle, so the
        // brightest stop (0.86) lies 4 units above the line.
        drawingContext.DrawRectangle(scanner, null, new Rect(0, y - 90, ActualWidth, 100));
        drawingContext.DrawLine(CyanPen, new Point(0, y), new Point(ActualWidth, y));
    }

    private void DrawOrbitalTelemetry(DrawingContext drawingContext, Point center, double radius)
    {
        // Opacity oscillates between 0.64 and 0.88 with a period of 2π/2.1 ≈ 3 s.
        var pulse = 0.76 + Math.Sin(animationTime * 2.1) * 0.12;
        drawingContext.PushOpacity(pulse);
        drawingContext.DrawEllipse(null, VioletPen, center, radius * 1.18, radius * 0.82);
        drawingContext.DrawEllipse(null, GreenPen, center, radius * 1.42, radius * 1.05);
        drawingContext.Pop();

        // Turns at 10.5 degrees per second around the center. The markers sit on the inner violet
        // ellipse.
        drawingContext.PushTransform(new RotateTransform(animationTime * 10.5, center.X, center.Y));
        // Nine markers 40° apart fill the circle. Indices 0, 3 and 6 are green.
        for (var index = 0; index < 9; index++)
        {
            var angle = index * 40 * Math.PI / 180;
            var point = new Point(
                center.X + Math.Cos(angle) * radius * 1.18,
                center.Y + Math.Sin(angle) * radius * 0.82);
            drawingContext.DrawEllipse(index % 3 == 0 ? GreenBrush : CyanBrush, null, point, 2.2, 2.2);
        }
        drawingContext.Pop();

        drawingContext.PushTransform(new RotateTransform(-animationTime * 6.4, center.X, center.Y));
        // Progress 25 gives 90°, which puts the dot at the bottom of the outer ellipse, since y
        // grows downward. The whole frame then counter-rotates at 6.4°/s.
        var progressAngle = Math.Clamp(Progress, 0d, 100d) * 3.6 * Math.PI / 180;
        var progressPoint = new Point(
            center.X + Math.Cos(progressAngle) * radius * 1.42,
            center.Y + Math.Sin(progressAngle) * radius * 1.05);
        drawingContext.DrawEllipse(VioletBrush, null, progressPoint, 4.5, 4.5);
        drawingContext.Pop();
    }

    private void DrawCornerReticles(DrawingContext drawingContext)
    {
        // Each bracket is inset 36 units with 74-unit arms, and the arms are drawn from a fixed
        // corner point.
        var width = ActualWidth;
        var height = ActualHeight;

        // Top-left cyan reticle.
        drawingContext.DrawLine(CyanPen, new Point(36, 36), new Point(110, 36));
        drawingContext.DrawLine(CyanPen, new Point(36, 36), new Point(36, 110));

        // Top-right violet shard.
        drawingContext.DrawLine(VioletPen, new Point(width - 36, 36), new Point(width - 36 - 74, 36));
        drawingContext.DrawLine(VioletPen, new Point(width - 36, 36), new Point(width - 36, 110));

        // Bottom-left mint counter bracket.
        drawingContext.DrawLine(GreenPen, new Point(36, height - 36), new Point(110, height - 36));
        drawingContext.DrawLine(GreenPen, new Point(36, height - 36), new Point(36, height - 36 - 74));

        // Bottom-right cyan instrument bracket.
        drawingContext.DrawLine(CyanPen, new Point(width - 36, height - 36), new Point(width - 36 - 74, height - 36));
        drawingContext.DrawLine(CyanPen, new Point(width - 36, height - 36), new Point(width - 36, height - 36 - 74));
    }

    private static Geometry CreateHexagon(Point center, double radius)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            for (var index = 0; index < 6; index++)
            {
                // Starting at -30° puts a vertex at top and bottom, which is the pointy-top shape
                // the grid spacing assumes.
                var angle = (60 * index - 30) * Math.PI / 180;
                var point = new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                if (index == 0)
                {
                    // The figure is unfilled and closed, so the sixth side back to the start is
                    // drawn implicitly.
                    context.BeginFigure(point, false, true);
                }
                else
                {
                    context.LineTo(point, true, false);
                }
            }
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Returns the same instance so static initializers can freeze and assign it in one expression.
    /// </summary>
    private static T Freeze<T>(T value) where T : Freezable
    {
        value.Freeze();
        return value;
    }
}
