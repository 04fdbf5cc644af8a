/*
 * Draws a decorative overlay of Bezier strands between both side edges and the rim of a circle
 * around a shiftable center, with dots riding along the same paths. The control has no timer of
 * its own: each AdvanceAnimation call adds frame time to a phase clock and invalidates, and
 * OnRender derives every position from that clock, the current size and the dependency properties.
 * Strand geometry is rebuilt only when size, center, radius or sway moves past a small tolerance.
 * Setting IsCompleted restarts a decay clock that recolors the dots, keeps the overlay visible for
 * a few seconds and draws a short horizontal flare.
 */
using System.Windows;
using System.Windows.Media;

namespace GallaRia.Controls;

/// <summary>
/// Animated signal lines flowing from the left and right edges toward a shared center.
/// The control paints curves and particles only.
/// </summary>
public sealed class EnergyFlowControl : FrameworkElement
{
    /// <summary>
    /// Overall strength of strands and dots; OnRender clamps it to 0..1 and draws nothing at or
    /// below 0.001 unless the completion floor is higher.
    /// </summary>
    public static readonly DependencyProperty IntensityProperty =
        DependencyProperty.Register(nameof(Intensity), typeof(double), typeof(EnergyFlowControl),
            new FrameworkPropertyMetadata(1.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Horizontal offset in pixels added to the center, moving the rim where both sides' strands
    /// meet.
    /// </summary>
    public static readonly DependencyProperty CenterShiftProperty =
        DependencyProperty.Register(nameof(CenterShift), typeof(double), typeof(EnergyFlowControl),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Scales how fast the phase clock advances; AdvanceAnimation clamps it to 0..1, so 0 freezes
    /// sway and dots while the completion clock keeps running.
    /// </summary>
    public static readonly DependencyProperty MotionFactorProperty =
        DependencyProperty.Register(nameof(MotionFactor), typeof(double), typeof(EnergyFlowControl),
            new FrameworkPropertyMetadata(1.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Any change, to true or to false, resets the completion clock through OnIsCompletedChanged.
    /// </summary>
    public static readonly DependencyProperty IsCompletedProperty =
        DependencyProperty.Register(nameof(IsCompleted), typeof(bool), typeof(EnergyFlowControl),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnIsCompletedChanged));

    private const int LineCountPerSide = 8;
    private const int OpacityLevelCount = 8;

    private readonly FlowParticle[] particles;
    private readonly Pen[] leftPens;
    private readonly Pen[] rightPens;
    private readonly Pen[] completionFlarePens;
    /// <summary>
    /// Frozen brushes indexed by color (left, right, completed) and one of eight opacity steps, so
    /// drawing a dot picks a prebuilt brush instead of creating one.
    /// </summary>
    private readonly Brush[,] particleBrushes;
    /// <summary>
    /// Phase clock in seconds, scaled by MotionFactor; drives both the sway and the dot progress.
    /// </summary>
    private double animationTime;
    /// <summary>
    /// Seconds since IsCompleted last changed, counted only while it is true and not scaled by
    /// MotionFactor.
    /// </summary>
    private double completionElapsedSeconds;
    private readonly StreamGeometry[] cachedLeftCurves = new StreamGeometry[LineCountPerSide];
    private readonly StreamGeometry[] cachedRightCurves = new StreamGeometry[LineCountPerSide];
    /// <summary>
    /// NaN makes every tolerance check in EnsureCurveCache fail, so the first render always builds
    /// the curves.
    /// </summary>
    private double cachedCurveWidth = double.NaN;
    private double cachedCurveHeight = double.NaN;
    private double cachedCurveCenterX = double.NaN;
    private double cachedCurveRadius = double.NaN;
    private double cachedCurveWave = double.NaN;

    public EnergyFlowControl()
    {
        // Pointer input passes through the overlay to whatever lies beneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
        leftPens = BuildPens(Color.FromRgb(206, 96, 246), Color.FromRgb(127, 102, 255));
        rightPens = BuildPens(Color.FromRgb(78, 176, 255), Color.FromRgb(86, 237, 255));
        completionFlarePens = BuildCompletionFlarePens();
        Color[] particleColors =
        [
            Color.FromRgb(221, 128, 255),
            Color.FromRgb(100, 222, 255),
            Color.FromRgb(105, 244, 188)
        ];
        particleBrushes = new Brush[particleColors.Length, OpacityLevelCount];
        for (int colorIndex = 0; colorIndex < particleColors.Length; colorIndex++)
        {
            for (int level = 0; level < OpacityLevelCount; level++)
            {
                // Level 0 gives 1/8 opacity and level 7 full opacity.
                double opacity = (level + 1d) / OpacityLevelCount;
                var brush = new SolidColorBrush(particleColors[colorIndex]) { Opacity = opacity };
                brush.Freeze();
                particleBrushes[colorIndex, level] = brush;
            }
        }

        // The fixed seed yields the same 38 particles on every run; even indices belong to the
        // left side, odd to the right. Speed falls in 0.11..0.31, size in 1.5..4.2 and peak alpha
        // in 0.48..0.98.
        var random = new Random(1125);
        particles = Enumerable.Range(0, 38)
            .Select(index => new FlowParticle(
                index % 2 == 0,
                random.NextDouble(),
                random.Next(LineCountPerSide),
                0.11 + random.NextDouble() * 0.20,
                1.5 + random.NextDouble() * 2.7,
                0.48 + random.NextDouble() * 0.50))
            .ToArray();
    }

    public double Intensity
    {
        get => (double)GetValue(IntensityProperty);
        set => SetValue(IntensityProperty, value);
    }

    public double CenterShift
    {
        get => (double)GetValue(CenterShiftProperty);
        set => SetValue(CenterShiftProperty, value);
    }

    public double MotionFactor
    {
        get => (double)GetValue(MotionFactorProperty);
        set => SetValue(MotionFactorProperty, value);
    }

    public bool IsCompleted
    {
        get => (bool)GetValue(IsCompletedProperty);
        set => SetValue(IsCompletedProperty, value);
    }

    /// <summary>
    /// Negative frame times count as zero. Example: with MotionFactor 0.5, a 0.016 s frame adds
    /// 0.008 to the phase clock but the full 0.016 to the completion clock.
    /// </summary>
    public void AdvanceAnimation(double elapsedSeconds)
    {
        double motionFactor = Math.Clamp(MotionFactor, 0, 1);
        animationTime += Math.Max(0, elapsedSeconds) * motionFactor;
        if (IsCompleted)
            completionElapsedSeconds += Math.Max(0, elapsedSeconds);

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        if (ActualWidth < 20 || ActualHeight < 20)
            return;

        // The completion floor starts at 0.96 and decays to about 0.18 after 1 s and below 0.001
        // after about 4.2 s, so a finished control stays visible briefly even when Intensity is 0.
        double completionFlareBase = IsCompleted ? 0.96 * Math.Exp(-completionElapsedSeconds * 1.65) : 0d;
        double intensity = Math.Clamp(Math.Max(Intensity, completionFlareBase), 0, 1);
        if (intensity <= 0.001)
            return;

        // The center sits slightly above mid-height; the radius is 34% of the height, capped at
        // 218 px, and the sway moves within ±9 px.
        var center = new Point(ActualWidth / 2.0 + CenterShift, ActualHeight * 0.47);
        double radius = Math.Min(ActualHeight * 0.34, 218);
        double wave = Math.Sin(animationTime * 1.15) * 9;
        EnsureCurveCache(center, radius, wave);

        for (int index = 0; index < LineCountPerSide; index++)
        {
            // Opacity cycles through 0.34, 0.43 and 0.52 times intensity, with the right side
            // offset by one step; this writes to pen brushes that BuildPens leaves unfrozen.
            leftPens[index].Brush.Opacity = intensity * (0.34 + (index % 3) * 0.09);
            rightPens[index].Brush.Opacity = intensity * (0.34 + ((index + 1) % 3) * 0.09);
            drawingContext.DrawGeometry(null, leftPens[index], cachedLeftCurves[index]);
            drawingContext.DrawGeometry(null, rightPens[index], cachedRightCurves[index]);
        }

        DrawParticles(drawingContext, center, radius, wave, intensity);
        DrawCompletionFlare(drawingContext, center, wave);
    }

    private void DrawCompletionFlare(DrawingContext drawingContext, Point center, double wave)
    {
        // The flare lasts 1.25 s; its strength exp(-3.15 t) falls from 1 to about 0.02 by then.
        if (!IsCompleted || completionElapsedSeconds > 1.25)
            return;

        double strength = Math.Exp(-completionElapsedSeconds * 3.15);
        for (int index = 0; index < completionFlarePens.Length; index++)
        {
            // Per-line opacity steps from 0.72 down to 0.32 times strength; offsets place the five
            // lines at -15, -7.5, 0, 7.5 and 15 px around the center height.
            completionFlarePens[index].Brush.Opacity = strength * (0.72 - index * 0.10);
            double offset = (index - (completionFlarePens.Length - 1) / 2.0) * 7.5;
            // Lines end 20 px past each edge, so the round caps fall outside the control, and they
            // tilt slightly with the sway.
            drawingContext.DrawLine(
                completionFlarePens[index],
                new Point(-20, center.Y + offset + wave * 0.25),
                new Point(ActualWidth + 20, center.Y + offset - wave * 0.22));
        }
    }

    private void DrawParticles(
        DrawingContext drawingContext, Point center, double radius, double wave, double intensity)
    {

        foreach (FlowParticle particle in particles)
        {
            // Progress wraps within [0,1); a dot crosses its path once every 1/(Speed*0.12) phase
            // seconds, about 42 s at Speed 0.2.
            double progress = (particle.Start + animationTime * particle.Speed * 0.12) % 1.0;
            // Runs from -3.5 to 3.5 across the eight lines, spreading paths 20 px apart at the
            // edge and 2.4 px apart at the rim.
            double normalized = particle.LineIndex - (LineCountPerSide - 1) / 2.0;
            // These points repeat BuildCurve's so dots follow the drawn strands; only the
            // offscreen end lies 24 px out instead of 30. Left dots travel inward to the rim,
            // right dots outward from it.
            Point from = particle.FromLeft
                    ? new Point(-24, center.Y + normalized * 20 + wave)
                    : new Point(center.X + radius - 8, center.Y + normalized * 2.4);
            Point control1 = particle.FromLeft
                ? new Point(ActualWidth * 0.23, center.Y + normalized * 25 - wave * 0.6)
                : new Point(center.X + radius + 150, center.Y + normalized * 7 - wave);
            Point control2 = particle.FromLeft
                ? new Point(center.X - radius - 145, center.Y + normalized * 8 + wave * 0.4)
                : new Point(ActualWidth * 0.79, center.Y + normalized * 24 + wave * 0.5);
            Point to = particle.FromLeft
                    ? new Point(center.X - radius + 8, center.Y + normalized * 2.4)
                    : new Point(ActualWidth + 24, center.Y + normalized * 20 - wave);
            Point point = CubicBezier(from, control1, control2, to, progress);
            // The sine envelope fades each dot in and out at both path ends and peaks at progress
            // 0.5.
            double alpha = intensity * particle.Alpha * Math.Sin(progress * Math.PI);
            if (alpha <= 0.01)
                continue;

            // Rounds alpha up to the next eighth: alpha 0.3 gives ceil(2.4) - 1 = 2, a brush at
            // 3/8 opacity.
            int opacityLevel = Math.Clamp((int)Math.Ceiling(alpha * OpacityLevelCount) - 1,
                0, OpacityLevelCount - 1);
            // Once completed, every dot uses the third color; before that, left and right dots
            // differ.
            int colorIndex = IsCompleted ? 2 : particle.FromLeft ? 0 : 1;
            drawingContext.DrawEllipse(
                particleBrushes[colorIndex, opacityLevel], null, point, particle.Size, particle.Size);
        }
    }

    /// <summary>
    /// Builds one frozen, open, unfilled cubic segment: the left one runs from 30 px past the left
    /// edge to 8 px inside the left rim, the right one from 8 px inside the right rim to 30 px past
    /// the right edge.
    /// </summary>
    private StreamGeometry BuildCurve(
        bool fromLeft, int index, double normalized, Point center, double radius, double wave)
    {
        Point start = fromLeft
            ? new Point(-30, center.Y + normalized * 20 + wave)
            : new Point(center.X + radius - 8, center.Y + normalized * 2.4);
        Point control1 = fromLeft
            ? new Point(ActualWidth * 0.23, center.Y + normalized * 25 - wave * 0.6)
            : new Point(center.X + radius + 150, center.Y + normalized * 7 - wave);
        Point control2 = fromLeft
            ? new Point(center.X - radius - 145, center.Y + normalized * 8 + wave * 0.4)
            : new Point(ActualWidth * 0.79, center.Y + normalized * 24 + wave * 0.5);
        Point end = fromLeft
            ? new Point(center.X - radius + 8, center.Y + normalized * 2.4)
            : new Point(ActualWidth + 30, center.Y + normalized * 20 - wave);

        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(start, false, false);
            context.BezierTo(control1, control2, end, true, false);
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Rebuilds all 16 curves once width, height, center X, radius or wave moves past its tolerance
    /// of 0.5 or 0.75 px. Because the wave can shift about 10 px per second at full motion,
    /// rebuilds keep recurring while animating and stop when MotionFactor is 0.
    /// </summary>
    private void EnsureCurveCache(Point center, double radius, double wave)
    {
        if (Math.Abs(cachedCurveWidth - ActualWidth) < 0.5
            && Math.Abs(cachedCurveHeight - ActualHeight) < 0.5
            && Math.Abs(cachedCurveCenterX - center.X) < 0.75
            && Math.Abs(cachedCurveRadius - radius) < 0.5
            && Math.Abs(cachedCurveWave - wave) < 0.75)
        {
            return;
        }

        cachedCurveWidth = ActualWidth;
        cachedCurveHeight = ActualHeight;
        cachedCurveCenterX = center.X;
        cachedCurveRadius = radius;
        cachedCurveWave = wave;

        for (int index = 0; index < LineCountPerSide; index++)
        {
            double normalized = index - (LineCountPerSide - 1) / 2.0;
            cachedLeftCurves[index] = BuildCurve(true, index, normalized, center, radius, wave);
            cachedRightCurves[index] = BuildCurve(false, index, normalized, center, radius, wave);
        }
    }

    /// <summary>
    /// Cubic Bernstein form; t = 0 yields p0 and t = 1 yields p3.
    /// </summary>
    private static Point CubicBezier(Point p0, Point p1, Point p2, Point p3, double t)
    {
        double u = 1 - t;
        return new Point(
            u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
            u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y);
    }

    /// <summary>
    /// Eight horizontal-gradient pens, with indices 0, 3 and 6 drawn thicker; the brushes stay
    /// unfrozen because OnRender rewrites their opacity every frame.
    /// </summary>
    private static Pen[] BuildPens(Color start, Color end) =>
        Enumerable.Range(0, LineCountPerSide).Select(index =>
        {
            var brush = new LinearGradientBrush(start, end, 0)
            {
                Opacity = 0.30
            };
            return new Pen(brush, index % 3 == 0 ? 2.25 : 1.45)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
        }).ToArray();

    /// <summary>
    /// Five pens share a gradient that is transparent at both ends and brightest in the middle; the
    /// middle pen is 3.6 px wide and the others are 1.35 or 2.05 px.
    /// </summary>
    private static Pen[] BuildCompletionFlarePens() =>
        Enumerable.Range(0, 5).Select(index =>
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(150, 170, 127, 255), 0.34));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(240, 225, 255, 242), 0.50));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(180, 95, 246, 166), 0.66));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            return new Pen(brush, index == 2 ? 3.6 : 1.35 + (index % 2) * 0.7)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
        }).ToArray();

    /// <summary>
    /// Start is the initial progress phase, LineIndex picks which of the eight strand offsets the
    /// dot follows, Size is the ellipse radius and Alpha is its peak opacity.
    /// </summary>
    private readonly record struct FlowParticle(
        bool FromLeft,
        double Start,
        int LineIndex,
        double Speed,
        double Size,
        double Alpha);
    private static void OnIsCompletedChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var control = (EnergyFlowControl)dependencyObject;
        control.completionElapsedSeconds = 0;
        control.InvalidateVisual();
    }
}
