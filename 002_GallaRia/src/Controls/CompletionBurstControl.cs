/*
 * Draws a one-shot WPF celebration burst around a centred ring: a fading radial flash, three
 * expanding shockwave rings, and 420 pre-generated particles drawn as dots or short line
 * fragments. The control has no timer of its own; the host calls AdvanceAnimation each frame with
 * the elapsed seconds, which advances the clock, records the longest frame interval, adjusts a
 * quality level and invalidates the visual so OnRender redraws. Changing IsActive resets the clock
 * and statistics, and drawing stops once 2.45 seconds have passed. Brushes and pens are built and
 * frozen once, with opacity quantised to eight levels, so rendering only picks from these tables.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GallaRia.Controls;

public sealed class CompletionBurstControl : FrameworkElement
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(CompletionBurstControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsActiveChanged));

    /// <summary>
    /// Settable only through this key from inside the class; it holds the longest frame interval in
    /// milliseconds since IsActive last changed.
    /// </summary>
    private static readonly DependencyPropertyKey MaxFrameIntervalMillisecondsPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(MaxFrameIntervalMilliseconds),
            typeof(double),
            typeof(CompletionBurstControl),
            new FrameworkPropertyMetadata(0d));

    public static readonly DependencyProperty MaxFrameIntervalMillisecondsProperty =
        MaxFrameIntervalMillisecondsPropertyKey.DependencyProperty;

    private const double AnimationDuration = 2.45;
    /// <summary>
    /// Level n stands for opacity (n+1)/8, so levels 0 to 7 give 0.125 to 1.
    /// </summary>
    private const int OpacityLevelCount = 8;

    private readonly BurstParticle[] particles;
    private readonly Brush[,] particleBrushes;
    /// <summary>
    /// Indexed by palette colour, opacity level and width index, with widths 1.15, 2.0 and 2.85.
    /// </summary>
    private readonly Pen[,,] fragmentPens;
    private readonly Brush flashBrush;
    private readonly Pen[] shockwavePens;
    private double elapsedSeconds;
    private int completedFrameCount;
    /// <summary>
    /// At 1, every particle is drawn; below 0.90, DrawParticles draws only every second one.
    /// </summary>
    private double adaptiveQuality = 1;

    public CompletionBurstControl()
    {
        // With hit testing off, the overlay does not take mouse input from controls beneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;

        Color[] palette =
        [
            Color.FromRgb(36, 72, 216),
            Color.FromRgb(124, 58, 237),
            Color.FromRgb(236, 72, 153),
            Color.FromRgb(142, 162, 255),
            Color.FromRgb(240, 139, 203),
        ];

        particleBrushes = new Brush[palette.Length, OpacityLevelCount];
        fragmentPens = new Pen[palette.Length, OpacityLevelCount, 3];
        for (var colorIndex = 0; colorIndex < palette.Length; colorIndex++)
        {
            for (var opacityLevel = 0; opacityLevel < OpacityLevelCount; opacityLevel++)
            {
                var opacity = (opacityLevel + 1d) / OpacityLevelCount;
                var brush = Freeze(new SolidColorBrush(palette[colorIndex]) { Opacity = opacity });
                particleBrushes[colorIndex, opacityLevel] = brush;
                for (var widthIndex = 0; widthIndex < 3; widthIndex++)
                    fragmentPens[colorIndex, opacityLevel, widthIndex] = Freeze(new Pen(brush, 1.15 + widthIndex * 0.85)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                    });
            }
        }

        flashBrush = Freeze(new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(210, 240, 139, 203), 0),
                new GradientStop(Color.FromArgb(128, 124, 58, 237), 0.36),
                new GradientStop(Color.FromArgb(56, 36, 72, 216), 0.72),
                new GradientStop(Colors.Transparent, 1),
            },
        });

        // Uses fully opaque brushes from palette entries 4, 3 and 2, thinning from 3.8 to 1.4;
        // array index equals wave index in DrawShockwaves.
        shockwavePens =
        [
            Freeze(new Pen(particleBrushes[4, OpacityLevelCount - 1], 3.8)),
            Freeze(new Pen(particleBrushes[3, OpacityLevelCount - 1], 2.4)),
            Freeze(new Pen(particleBrushes[2, OpacityLevelCount - 1], 1.4)),
        ];

        // A fixed seed gives every instance and every run the same particle layout.
        var random = new Random(100100);
        // Base angles sit 360/420 ≈ 0.857 degrees apart plus up to 6 degrees of jitter, colours
        // cycle through the five palette entries, every third particle is a fragment and every
        // eleventh moves inward. The latest particle ends by 0.17 + 2.22 = 2.39 s, inside the 2.45
        // s duration.
        particles = Enumerable.Range(0, 420).Select(index => new BurstParticle(
            Angle: index * (360d / 420d) + random.NextDouble() * 6d,
            InitialOffset: -10d + random.NextDouble() * 24d,
            Delay: random.NextDouble() * 0.17,
            Lifetime: 0.94 + random.NextDouble() * 1.28,
            Travel: 16 + random.NextDouble() * 82,
            TangentialDrift: -27 + random.NextDouble() * 54,
            Size: 1 + random.NextDouble() * 3.8,
            ColorIndex: index % palette.Length,
            IsFragment: index % 3 == 0,
            IsInward: index % 11 == 0)).ToArray();
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public double MaxFrameIntervalMilliseconds => (double)GetValue(MaxFrameIntervalMillisecondsProperty);

    /// <summary>
    /// Takes the frame's elapsed seconds and does nothing while inactive or finished. The first
    /// frame after activation is left out of the maximum interval.
    /// </summary>
    public void AdvanceAnimation(double elapsed)
    {
        if (!IsActive || elapsedSeconds >= AnimationDuration) return;

        completedFrameCount++;
        var frameMilliseconds = Math.Max(0, elapsed) * 1000;
        if (completedFrameCount > 1 && frameMilliseconds > MaxFrameIntervalMilliseconds)
            SetValue(MaxFrameIntervalMillisecondsPropertyKey, frameMilliseconds);

        // A frame over 28 ms drops quality to 0.58, and one over 21 ms caps it at 0.72; faster
        // frames raise it by 0.9 × elapsed, so at 16 ms steps recovering from 0.58 to 0.90 takes
        // about 23 frames.
        if (elapsed > 0.028) adaptiveQuality = 0.58;
        else if (elapsed > 0.021) adaptiveQuality = Math.Min(adaptiveQuality, 0.72);
        else adaptiveQuality = Math.Min(1, adaptiveQuality + elapsed * 0.9);

        // Clamping to the duration lets the end checks here and in OnRender match exactly.
        elapsedSeconds = Math.Min(AnimationDuration, elapsedSeconds + Math.Max(0, elapsed));
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Ring radius is half the smaller side minus 38; for example, 300×200 gives centre (150,
        // 100) and radius 62.
        if (!IsActive || ActualWidth < 40 || ActualHeight < 40 || elapsedSeconds >= AnimationDuration) return;

        var minimum = Math.Min(ActualWidth, ActualHeight);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var ringRadius = minimum / 2 - 38;
        // Drawing order puts the flash beneath the rings and the particles on top.
        DrawFlash(drawingContext, center, ringRadius);
        DrawShockwaves(drawingContext, center, ringRadius);
        DrawParticles(drawingContext, center, ringRadius);
    }

    private void DrawFlash(DrawingContext drawingContext, Point center, double ringRadius)
    {
        // The flash lasts 0.46 s. At 0.23 s, progress 0.5 gives opacity 0.25 × 0.74 = 0.185 and
        // radius (0.72 + 0.875 × 0.75) = 1.376 × ring radius.
        var progress = Math.Clamp(elapsedSeconds / 0.46, 0, 1);
        if (progress >= 1) return;

        var opacity = Math.Pow(1 - progress, 2) * 0.74;
        var radius = ringRadius * (0.72 + EaseOutCubic(progress) * 0.75);
        drawingContext.PushOpacity(opacity);
        drawingContext.DrawEllipse(flashBrush, null, center, radius, radius);
        drawingContext.Pop();
    }

    private void DrawShockwaves(DrawingContext drawingContext, Point center, double ringRadius)
    {
        for (var waveIndex = 0; waveIndex < shockwavePens.Length; waveIndex++)
        {
            // Wave i starts at i × 0.075 s and lasts 0.58 + 0.12i s, so wave 2 runs from 0.15 s to
            // 0.97 s. The rings grow by 48, 76 and 104 px, and the sine makes each peak mid-life
            // at 0.76, 0.59 and 0.42 opacity.
            var progress = Math.Clamp((elapsedSeconds - waveIndex * 0.075) / (0.58 + waveIndex * 0.12), 0, 1);
            if (progress <= 0 || progress >= 1) continue;

            var radius = ringRadius + EaseOutCubic(progress) * (48 + waveIndex * 28);
            var opacity = Math.Sin(progress * Math.PI) * (0.76 - waveIndex * 0.17);
            drawingContext.PushOpacity(opacity);
            drawingContext.DrawEllipse(null, shockwavePens[waveIndex], center, radius, radius);
            drawingContext.Pop();
        }
    }

    private void DrawParticles(DrawingContext drawingContext, Point center, double ringRadius)
    {
        // Every third particle is drawn for the first 0.1 s, then every second one until 0.2 s or
        // while quality is under 0.90. Because activation sets quality to 0.78, the half density
        // lasts until smooth frames lift it.
        var stride = elapsedSeconds < 0.10 ? 3 : elapsedSeconds < 0.20 || adaptiveQuality < 0.90 ? 2 : 1;
        for (var index = 0; index < particles.Length; index += stride)
        {
            var particle = particles[index];
            // Age runs from 0 to 1 over the particle's own lifetime, after its delay; particles
            // outside that range are skipped.
            var age = (elapsedSeconds - particle.Delay) / particle.Lifetime;
            if (age <= 0 || age >= 1) continue;

            var eased = EaseOutCubic(age);
            // Inward particles move toward the centre, covering only 24% of their travel.
            var direction = particle.IsInward ? -0.24 : 1;
            var radius = ringRadius + particle.InitialOffset + particle.Travel * eased * direction;
            // The angle, in degrees, drifts by TangentialDrift over the particle's life, plus a
            // ±2.4 degree wobble whose phase is the particle index, so neighbours do not wobble in
            // step.
            var angle = (particle.Angle + particle.TangentialDrift * age + Math.Sin(age * Math.PI * 2 + index) * 2.4) * Math.PI / 180;
            var outward = new Vector(Math.Cos(angle), Math.Sin(angle));
            var tangent = new Vector(-outward.Y, outward.X);
            var point = center + outward * radius;
            // Opacity fades in over the first 10% of life, then falls as (1 − age)^0.58. At age
            // 0.5 this gives 0.669 × 8 = 5.35, ceiling 6, minus 1, so level 5, which is opacity
            // 0.75.
            var opacityLevel = Math.Clamp((int)Math.Ceiling(
                Math.Clamp(age / 0.10, 0, 1) * Math.Pow(1 - age, 0.58) * OpacityLevelCount) - 1, 0, OpacityLevelCount - 1);

            if (particle.IsFragment)
            {
                // Fragment half-length shrinks from 4.6 × Size to 2.2 × Size, and the tangential
                // term slants the stroke in its drift direction.
                var half = particle.Size * (2.2 + (1 - age) * 2.4);
                var offset = outward * half + tangent * particle.TangentialDrift * 0.035;
                // Size under 1.8 picks width 0, under 3.6 picks width 1, and larger sizes (up to
                // 4.8) pick width 2.
                var widthLevel = Math.Clamp((int)(particle.Size / 1.8), 0, 2);
                drawingContext.DrawLine(fragmentPens[particle.ColorIndex, opacityLevel, widthLevel], point - offset, point + offset);
            }
            else
            {
                // Dot radius shrinks from 1.1 × Size at birth to 0.68 × Size at the end of life.
                var size = particle.Size * (0.68 + (1 - age) * 0.42);
                drawingContext.DrawEllipse(
                    particleBrushes[particle.ColorIndex, opacityLevel],
                    null,
                    point,
                    size,
                    size);
            }
        }
    }

    /// <summary>
    /// Runs on every change of IsActive, on or off, restarting the clock and the frame statistics.
    /// </summary>
    private static void OnIsActiveChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var burst = (CompletionBurstControl)dependencyObject;
        burst.elapsedSeconds = 0;
        burst.adaptiveQuality = 0.78;
        burst.completedFrameCount = 0;
        burst.SetValue(MaxFrameIntervalMillisecondsPropertyKey, 0d);
        burst.InvalidateVisual();
    }

    /// <summary>
    /// Fast start and gentle finish; for example, 0.5 maps to 1 − 0.125 = 0.875.
    /// </summary>
    private static double EaseOutCubic(double value)
    {
        value = Math.Clamp(value, 0, 1);
        return 1 - Math.Pow(1 - value, 3);
    }

    /// <summary>
    /// Frozen brushes and pens become read-only, which lets the tables be shared across every
    /// render pass.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Holds fixed per-particle parameters from construction: Angle is in degrees, Delay and
    /// Lifetime in seconds, and offsets in pixels.
    /// </summary>
    private readonly record struct BurstParticle(
        double Angle,
        double InitialOffset,
        double Delay,
        double Lifetime,
        double Travel,
        double TangentialDrift,
        double Size,
        int ColorIndex,
        bool IsFragment,
        bool IsInward);
}
