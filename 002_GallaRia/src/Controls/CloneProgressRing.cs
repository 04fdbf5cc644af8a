/*
 * Draws a circular progress indicator as a WPF element: a faint track, a gradient arc swept
 * clockwise from the top in proportion to Progress (0–100), a glowing dot at the arc's tip, and a
 * fixed set of particles orbiting just outside the ring. The element has no timer of its own, so a
 * caller must call AdvanceAnimation on each frame to move the particles and run the completion
 * effect; that call requests a redraw. OnRender picks a palette (HUD first, then equipment, then
 * default), chooses an arc brush from ProcessState, and draws the track, the arc with its tip, and
 * then the particles. Most brushes and pens are built and frozen once in the constructor, while
 * the arc pens and arc geometry are cached and rebuilt only when the brush, the size or the
 * progress changes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GallaRia.Models;

namespace GallaRia.Controls;

/// <summary>
/// Custom progress indicator with a progress arc, a glowing beam at its tip and orbiting particles.
/// </summary>
public sealed class CloneProgressRing : FrameworkElement
{
    /// <summary>
    /// Percentage of the arc to draw; OnRender clamps it to 0–100, and AffectsRender redraws the
    /// ring whenever the value changes.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress),
            typeof(double),
            typeof(CloneProgressRing),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Multiplies every particle's alpha; DrawOrbitParticles clamps it to 0–1, so 0 hides all
    /// particles.
    /// </summary>
    public static readonly DependencyProperty ParticleIntensityProperty =
        DependencyProperty.Register(nameof(ParticleIntensity),
            typeof(double),
            typeof(CloneProgressRing),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Scales how far AdvanceAnimation moves animationTime, clamped to 0–1; 0 freezes particle
    /// motion but not the completion timer.
    /// </summary>
    public static readonly DependencyProperty MotionFactorProperty =
        DependencyProperty.Register(nameof(MotionFactor),
            typeof(double),
            typeof(CloneProgressRing),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Selects the arc brush, the tip opacity and the particle colors; any change resets the
    /// completion timer through OnProcessStateChanged.
    /// </summary>
    public static readonly DependencyProperty ProcessStateProperty =
        DependencyProperty.Register(nameof(ProcessState),
            typeof(CloneProcessState),
            typeof(CloneProgressRing),
            new FrameworkPropertyMetadata(
                CloneProcessState.Idle,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnProcessStateChanged));

    /// <summary>
    /// Ignored whenever UseHudPalette is true, because each palette check tests the HUD flag first.
    /// </summary>
    public static readonly DependencyProperty UseEquipmentPaletteProperty =
        DependencyProperty.Register(nameof(UseEquipmentPalette),
            typeof(bool),
            typeof(CloneProgressRing),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UseHudPaletteProperty =
        DependencyProperty.Register(nameof(UseHudPalette),
            typeof(bool),
            typeof(CloneProgressRing),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Generated once with a fixed seed, so every instance shows the same layout.
    /// </summary>
    private readonly RingParticle[] particles;
    private readonly Pen trackPen;
    private readonly Pen hudTrackPen;
    private readonly Pen equipmentTrackPen;
    private readonly Brush normalArcBrush;
    private readonly Brush completedArcBrush;
    private readonly Brush hudNormalArcBrush;
    private readonly Brush hudCompletedArcBrush;
    private readonly Brush hudTerminalArcBrush;
    private readonly Brush hudBeamBrush;
    private readonly Brush equipmentNormalArcBrush;
    private readonly Brush equipmentCompletedArcBrush;
    private readonly Brush equipmentBeamBrush;
    private readonly Brush terminalArcBrush;
    /// <summary>
    /// Indexed [color, opacityLevel]; the fragment pen arrays add a third index for stroke width
    /// tier.
    /// </summary>
    private readonly Brush[,] particleBrushes;
    private readonly Pen[,,] fragmentPens;
    private readonly Brush[,] hudParticleBrushes;
    private readonly Pen[,,] hudFragmentPens;
    /// <summary>
    /// Particle alpha is rounded up to one of eight steps so drawing can pick a prebuilt frozen
    /// brush rather than creating a new one for each particle on each frame.
    /// </summary>
    private const int OpacityLevelCount = 8;
    /// <summary>
    /// The brush the cached arc pens were built from, compared by reference in EnsureArcPens.
    /// </summary>
    private Brush? cachedPenBrush;
    /// <summary>
    /// Unfrozen clone of the arc brush, so DrawProgressArc can change its Opacity on every frame.
    /// </summary>
    private Brush? cachedGlowBrush;
    private Pen? cachedArcPen;
    private Pen? cachedGlowPen;
    /// <summary>
    /// Cached arc shape together with the width, height and progress it was built for; the NaN
    /// starting values never match any real size.
    /// </summary>
    private Geometry? cachedArcGeometry;
    /// <summary>
    /// Seconds scaled by MotionFactor, driving particle angle, pulse and wobble.
    /// </summary>
    private double animationTime;
    /// <summary>
    /// Unscaled seconds spent in the Completed state; it drives the completion colour blend and
    /// glow flicker.
    /// </summary>
    private double completionElapsedSeconds;
    private double cachedArcWidth = double.NaN;
    private double cachedArcHeight = double.NaN;
    private double cachedArcProgress = double.NaN;

    public CloneProgressRing()
    {
        // Not hit-testable, so the ring takes no mouse input and pointer events go to whatever
        // lies beneath it.
        IsHitTestVisible = false;

        // Each track is 17 wide, slightly wider than the 16-wide arc pen, so a rim of track shows
        // around the arc.
        trackPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(170, 70, 81, 93)), 17)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        });
        hudTrackPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(190, 10, 36, 72)), 17)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        });
        equipmentTrackPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(105, 29, 74, 102)), 17)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        });
        normalArcBrush = Freeze(BuildNormalGradient());
        // The same three colours the completion blend in BuildArcBrush ends on, so the switch to
        // this frozen brush is seamless.
        completedArcBrush = Freeze(BuildGradient(
            Color.FromRgb(36, 72, 216),
            Color.FromRgb(124, 58, 237),
            Color.FromRgb(236, 72, 153)));
        hudNormalArcBrush = Freeze(BuildHudNormalGradient());
        hudCompletedArcBrush = Freeze(BuildGradient(
            Color.FromRgb(36, 72, 216),
            Color.FromRgb(124, 58, 237),
            Color.FromRgb(236, 72, 153)));
        hudTerminalArcBrush = Freeze(BuildGradient(
            Color.FromRgb(70, 86, 112),
            Color.FromRgb(244, 63, 94),
            Color.FromRgb(185, 28, 58)));
        hudBeamBrush = Freeze(new SolidColorBrush(Color.FromRgb(255, 57, 88)));
        equipmentNormalArcBrush = Freeze(BuildGradient(
            Color.FromRgb(34, 230, 255),
            Color.FromRgb(109, 91, 255),
            Color.FromRgb(197, 60, 255)));
        equipmentCompletedArcBrush = Freeze(BuildGradient(
            Color.FromRgb(34, 230, 255),
            Color.FromRgb(67, 255, 185),
            Color.FromRgb(247, 251, 255)));
        equipmentBeamBrush = Freeze(new SolidColorBrush(Color.FromRgb(247, 251, 255)));
        terminalArcBrush = Freeze(BuildGradient(
            Color.FromRgb(99, 110, 128),
            Color.FromRgb(113, 110, 149),
            Color.FromRgb(128, 111, 169)));

        // Default particle colours: indices 0 and 1 are used while running, and 2 and 3 once
        // completed.
        var colors = new[]
        {
            Color.FromRgb(238, 155, 255),
            Color.FromRgb(157, 189, 255),
            Color.FromRgb(36, 72, 216),
            Color.FromRgb(236, 72, 153)
        };
        particleBrushes = new Brush[colors.Length, OpacityLevelCount];
        fragmentPens = new Pen[colors.Length, OpacityLevelCount, 3];
        for (var color = 0; color < colors.Length; color++)
        {
            for (var opacityLevel = 0; opacityLevel < OpacityLevelCount; opacityLevel++)
            {
                // Level k gets opacity (k+1)/8: level 0 is 0.125 and level 7 is fully opaque.
                var opacity = (opacityLevel + 1) / (double)OpacityLevelCount;
                var brush = Freeze(new SolidColorBrush(colors[color]) { Opacity = opacity });
                particleBrushes[color, opacityLevel] = brush;
                for (var fragmentTier = 0; fragmentTier < 3; fragmentTier++)
                {
                    // Fragment stroke widths are 1, 1.75 and 2.5 for tiers 0, 1 and 2.
                    fragmentPens[color, opacityLevel, fragmentTier] = Freeze(new Pen(brush, 1 + fragmentTier * 0.75));
                }
            }
        }

        // HUD particle colours; index 3 is used only for every thirteenth particle.
        var hudColors = new[]
        {
            Color.FromRgb(36, 72, 216),
            Color.FromRgb(91, 76, 255),
            Color.FromRgb(236, 72, 153),
            Color.FromRgb(255, 57, 88)
        };
        hudParticleBrushes = new Brush[hudColors.Length, OpacityLevelCount];
        hudFragmentPens = new Pen[hudColors.Length, OpacityLevelCount, 3];
        for (var color = 0; color < hudColors.Length; color++)
        {
            for (var opacityLevel = 0; opacityLevel < OpacityLevelCount; opacityLevel++)
            {
                var opacity = (opacityLevel + 1) / (double)OpacityLevelCount;
                var brush = Freeze(new SolidColorBrush(hudColors[color]) { Opacity = opacity });
                hudParticleBrushes[color, opacityLevel] = brush;
                for (var fragmentTier = 0; fragmentTier < 3; fragmentTier++)
                {
                    hudFragmentPens[color, opacityLevel, fragmentTier] = Freeze(new Pen(brush, 1 + fragmentTier * 0.75));
                }
            }
        }

        var random = new Random(256500);
        // 2.3077 degrees is 360/156, so base angles spread evenly around the circle, plus up to 5
        // degrees of jitter. Every seventh particle (indices 0, 7, …, 154, which makes 23) is a
        // fragment; the radial offset places each particle 3–28 outside the ring.
        particles = Enumerable.Range(0, 156)
            .Select(index => new RingParticle(
                Angle: index * 2.307692307692308 + random.NextDouble() * 5,
                RadialOffset: 3 + random.NextDouble() * 25,
                Size: 1 + random.NextDouble() * 3.2,
                Alpha: 0.36 + random.NextDouble() * 0.64,
                Speed: 0.35 + random.NextDouble() * 1.10,
                IsFragment: index % 7 == 0))
            .ToArray();
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public double ParticleIntensity
    {
        get => (double)GetValue(ParticleIntensityProperty);
        set => SetValue(ParticleIntensityProperty, value);
    }

    public double MotionFactor
    {
        get => (double)GetValue(MotionFactorProperty);
        set => SetValue(MotionFactorProperty, value);
    }

    public CloneProcessState ProcessState
    {
        get => (CloneProcessState)GetValue(ProcessStateProperty);
        set => SetValue(ProcessStateProperty, value);
    }

    public bool UseEquipmentPalette
    {
        get => (bool)GetValue(UseEquipmentPaletteProperty);
        set => SetValue(UseEquipmentPaletteProperty, value);
    }

    public bool UseHudPalette
    {
        get => (bool)GetValue(UseHudPaletteProperty);
        set => SetValue(UseHudPaletteProperty, value);
    }

    /// <summary>
    /// Negative steps are ignored. The completion timer uses the raw step and grows only while the
    /// state is Completed, so the completion effect finishes even when MotionFactor is 0.
    /// </summary>
    public void AdvanceAnimation(double elapsedSeconds)
    {
        animationTime += Math.Max(0, elapsedSeconds) * Math.Clamp(MotionFactor, 0, 1);
        if (ProcessState == CloneProcessState.Completed)
        {
            completionElapsedSeconds += Math.Max(0, elapsedSeconds);
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Below 40 pixels in the smaller dimension nothing is drawn, not even the track.
        var diameter = Math.Min(ActualWidth, ActualHeight);
        if (diameter < 40)
        {
            return;
        }

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Leaves a 38-pixel margin for the glow, the tip halos and the particles; for example, a
        // 200×160 element gives a diameter of 160 and a radius of 42.
        var radius = Math.Max(0, diameter / 2 - 38);

        var activeTrackPen = UseHudPalette
            ? hudTrackPen
            : UseEquipmentPalette ? equipmentTrackPen : trackPen;
        drawingContext.DrawEllipse(null, activeTrackPen, center, radius, radius);

        // Drawing order matters: the track sits underneath, the arc covers it, and the particles
        // are drawn last, on top.
        var arcBrush = BuildArcBrush();
        var progress = Math.Clamp(Progress, 0, 100);
        DrawProgressArc(drawingContext, center, radius, progress, arcBrush);
        DrawOrbitParticles(drawingContext, center, radius, progress);
    }

    /// <summary>
    /// The HUD and equipment palettes switch brushes instantly. The default palette blends over
    /// 0.68 s into the completed colours; while it blends, a new unfrozen gradient is returned on
    /// each render, which also makes EnsureArcPens rebuild its pens each time.
    /// </summary>
    private Brush BuildArcBrush()
    {
        if (UseHudPalette)
        {
            return ProcessState == CloneProcessState.Completed
                ? hudCompletedArcBrush
                : ProcessState is CloneProcessState.Cancelled or CloneProcessState.Failed
                    ? hudTerminalArcBrush
                    : hudNormalArcBrush;
        }

        if (UseEquipmentPalette)
        {
            return ProcessState == CloneProcessState.Completed
                ? equipmentCompletedArcBrush
                : ProcessState is CloneProcessState.Cancelled or CloneProcessState.Failed
                    ? terminalArcBrush
                    : equipmentNormalArcBrush;
        }

        if (ProcessState == CloneProcessState.Completed)
        {
            // Completion blend: at 0.34 s the input is 0.5 and SmoothStep gives 0.5, so each
            // colour is halfway between its normal and completed value; from 0.999 onward the
            // prebuilt frozen brush is returned.
            var passionToComplete = SmoothStep(completionElapsedSeconds / 0.68);
            if (passionToComplete >= 0.999)
            {
                return completedArcBrush;
            }

            // The start colours equal the normal gradient's stops at 0, 0.34 and 1, so the blend
            // begins from roughly the running appearance.
            return BuildGradient(
                Lerp(Color.FromRgb(247, 120, 231), Color.FromRgb(36, 72, 216), passionToComplete),
                Lerp(Color.FromRgb(164, 104, 246), Color.FromRgb(124, 58, 237), passionToComplete),
                Lerp(Color.FromRgb(88, 226, 255), Color.FromRgb(236, 72, 153), passionToComplete));
        }

        return ProcessState is CloneProcessState.Cancelled or CloneProcessState.Failed
            ? terminalArcBrush
            : normalArcBrush;
    }

    private void DrawProgressArc(DrawingContext drawingContext,
        Point center,
        double radius,
        double progress,
        Brush brush)
    {
        // At (near) zero progress only a dimmed tip is drawn at the top of the ring (angle -90),
        // and no arc at all.
        if (progress <= 0.01)
        {
            DrawBeam(drawingContext, PointOnCircle(center, radius, -90), brush, opacity: 0.45);
            return;
        }

        // A decaying flicker added to the glow after completion: at t=0 it is 0.18, and the
        // envelope shrinks by a factor of e^-2.8 (about 6%) each second.
        var completionReveal = ProcessState == CloneProcessState.Completed
            ? Math.Exp(-completionElapsedSeconds * 2.8) * (0.18 + Math.Abs(Math.Sin(completionElapsedSeconds * 13)) * 0.2)
            : 0;
        EnsureArcPens(brush);
        // Set after EnsureArcPens, because the glow pen holds a reference to this clone, so the
        // new opacity takes effect without rebuilding the pen.
        cachedGlowBrush!.Opacity = ProcessState == CloneProcessState.Completed
            ? 0.30 + completionReveal
            : 0.22;

        var geometry = GetArcGeometry(center, radius, progress);
        // The 31-wide glow stroke goes down first so that the 16-wide arc sits centred on top of
        // it.
        drawingContext.DrawGeometry(null, cachedGlowPen, geometry);
        drawingContext.DrawGeometry(null, cachedArcPen, geometry);

        // 3.6 degrees per percent: 25% puts the tip at 0 degrees (the right side), and 50% puts it
        // at the bottom.
        var endpoint = PointOnCircle(center, radius, -90 + progress * 3.6);
        DrawBeam(drawingContext, endpoint, brush, opacity: ProcessState == CloneProcessState.Completed ? 1 : 0.74);
    }

    private void DrawOrbitParticles(DrawingContext drawingContext,
        Point center,
        double radius,
        double progress)
    {
        var intensity = Math.Clamp(ParticleIntensity, 0.0, 1.0);
        // Only a leading fraction of the particles is shown. Progress 0 gives 0.2, so indices 0–31
        // are drawn (32 particles); progress 50 gives about 0.635, so 100 are drawn; the 0.94 cap
        // is reached near 85% and draws 147. Completed shows all 156.
        var activeFraction = ProcessState == CloneProcessState.Completed
            ? 1.0
            : Math.Clamp(0.2 + progress / 115d, 0.2, 0.94);

        for (var index = 0; index < particles.Length; index++)
        {
            if (index / (double)particles.Length > activeFraction)
            {
                continue;
            }

            var particle = particles[index];
            // Each particle orbits at 22 degrees per animation second times its own speed, that is
            // 7.7–32 degrees per second.
            var angle = particle.Angle + animationTime * 22 * particle.Speed;
            // Pulse ranges from 0.44 to 1.0, and the per-index phase keeps neighbouring particles
            // out of step.
            var pulse = 0.72 + 0.28 * Math.Sin(animationTime * 3.1 + index * 0.83);
            // Adds a radial wobble of ±4 pixels around the particle's orbit.
            var radialOffset = radius + particle.RadialOffset + Math.Sin(animationTime * 1.7 + index) * 4;
            var point = PointOnCircle(center, radialOffset, angle);
            var alpha = intensity * particle.Alpha * Math.Clamp(pulse, 0, 1);
            if (alpha <= 0.01)
            {
                continue;
            }

            // Rounds alpha up to the next eighth: an alpha of 0.3 gives ceil(2.4) - 1 = 2, which
            // is opacity 0.375.
            var opacityLevel = Math.Clamp((int)Math.Ceiling(alpha * OpacityLevelCount) - 1, 0, OpacityLevelCount - 1);
            // HUD uses colours 0–2 by index modulo 3, with colour 3 for multiples of 13. Completed
            // alternates colours 2 and 3. Otherwise every third particle gets colour 0 and the
            // rest get colour 1.
            var color = UseHudPalette
                ? index % 13 == 0
                    ? 3
                    : index % 3
                : ProcessState == CloneProcessState.Completed
                    ? 2 + index % 2
                    : index % 3 == 0 ? 0 : 1;
            var brush = UseHudPalette
                ? hudParticleBrushes[color, opacityLevel]
                : particleBrushes[color, opacityLevel];

            // Fragments are drawn as short strokes along the orbit tangent, 3.6 times their size
            // in length, rather than as dots.
            if (particle.IsFragment)
            {
                var direction = angle * Math.PI / 180;
                var tangent = new Vector(-Math.Sin(direction), Math.Cos(direction));
                // Size 1–1.7 maps to tier 0 and 1.7–3.4 to tier 1; the largest size, 4.2, gives
                // 2.47, which becomes tier 2.
                var fragmentTier = Math.Clamp((int)(particle.Size / 1.7), 0, 2);
                var pen = UseHudPalette
                    ? hudFragmentPens[color, opacityLevel, fragmentTier]
                    : fragmentPens[color, opacityLevel, fragmentTier];
                drawingContext.DrawLine(pen, point - tangent * particle.Size * 1.8, point + tangent * particle.Size * 1.8);
            }
            else
            {
                drawingContext.DrawEllipse(brush, null, point, particle.Size, particle.Size);
            }
        }
    }

    /// <summary>
    /// Halos of radius 21, 14 and 7 are drawn from the outside in, at 0.12, 0.22 and 0.32 of the
    /// given opacity, so the layers build up brighter towards the centre; a solid core of radius
    /// 4.5 is drawn last.
    /// </summary>
    private void DrawBeam(DrawingContext drawingContext, Point endpoint, Brush brush, double opacity)
    {
        for (var layer = 3; layer >= 1; layer--)
        {
            drawingContext.PushOpacity(opacity * (0.12 + (3 - layer) * 0.10));
            drawingContext.DrawEllipse(brush, null, endpoint, layer * 7, layer * 7);
            drawingContext.Pop();
        }

        drawingContext.DrawEllipse(UseHudPalette
            ? hudBeamBrush
            : UseEquipmentPalette ? equipmentBeamBrush : Brushes.White, null, endpoint, 4.5, 4.5);
    }

    /// <summary>
    /// Returns the same instance after freezing it, so construction and freezing fit in one
    /// expression.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    private static Pen NewPen(Brush brush, double thickness)
        => new(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

    /// <summary>
    /// Rebuilds the pens only when a different brush instance arrives. The pens themselves stay
    /// unfrozen, and the glow pen uses a clone so that its opacity can be changed without touching
    /// the shared brush.
    /// </summary>
    private void EnsureArcPens(Brush brush)
    {
        if (ReferenceEquals(cachedPenBrush, brush))
        {
            return;
        }

        cachedPenBrush = brush;
        cachedGlowBrush = brush.Clone();
        cachedArcPen = NewPen(brush, 16);
        cachedGlowPen = NewPen(cachedGlowBrush, 31);
    }

    /// <summary>
    /// The key is the element's actual size plus progress, not the center and radius arguments;
    /// this holds because OnRender derives both of those from the size.
    /// </summary>
    private Geometry GetArcGeometry(Point center, double radius, double progress)
    {
        if (cachedArcGeometry is not null &&
            Math.Abs(cachedArcWidth - ActualWidth) < 0.01 &&
            Math.Abs(cachedArcHeight - ActualHeight) < 0.01 &&
            Math.Abs(cachedArcProgress - progress) < 0.0001)
        {
            return cachedArcGeometry;
        }

        cachedArcWidth = ActualWidth;
        cachedArcHeight = ActualHeight;
        cachedArcProgress = progress;
        cachedArcGeometry = BuildArcGeometry(center, radius, progress);
        return cachedArcGeometry;
    }

    private static Geometry BuildArcGeometry(Point center, double radius, double progress)
    {
        // From 99.999 onward a full ellipse is used, because a single arc whose start and end
        // points coincide cannot describe a whole circle.
        if (progress >= 99.999)
        {
            return new EllipseGeometry(center, radius, radius);
        }

        // The sweep is kept just short of a full turn so the end point never lands on the start
        // point; above 180 degrees the large-arc flag is needed to take the long way round.
        var sweep = Math.Clamp(progress * 3.6, 0.1, 359.9);
        var start = PointOnCircle(center, radius, -90);
        var end = PointOnCircle(center, radius, -90 + sweep);
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        // The figure is neither filled nor closed, so only the stroke along the arc is drawn.
        context.BeginFigure(start, false, false);
        context.ArcTo(end, new Size(radius, radius), 0, isLargeArc: sweep > 180,
            SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// 0 degrees points right, and angles grow clockwise on screen because WPF's Y axis points
    /// down, so -90 is the top.
    /// </summary>
    private static Point PointOnCircle(Point center, double radius, double angleDegrees)
    {
        var angle = angleDegrees * Math.PI / 180;
        return new Point(
            center.X + Math.Cos(angle) * radius,
            center.Y + Math.Sin(angle) * radius);
    }

    private static void OnProcessStateChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var ring = (CloneProgressRing)dependencyObject;
        // The timer is reset on every state change, so re-entering Completed replays the blend and
        // the flicker from the start.
        ring.completionElapsedSeconds = 0;
        ring.InvalidateVisual();
    }

    /// <summary>
    /// Always returns an opaque colour; any alpha on the inputs is dropped.
    /// </summary>
    private static Color Lerp(Color start, Color end, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        return Color.FromRgb(
            (byte)Math.Round(start.R + (end.R - start.R) * amount),
            (byte)Math.Round(start.G + (end.G - start.G) * amount),
            (byte)Math.Round(start.B + (end.B - start.B) * amount));
    }

    private static double SmoothStep(double value)
    {
        value = Math.Clamp(value, 0, 1);
        // Eases in and out: 0.25 maps to 0.15625, and 0.5 maps to 0.5.
        return value * value * (3 - 2 * value);
    }

    private static LinearGradientBrush BuildGradient(Color start, Color middle, Color end)
    {
        // The gradient runs diagonally across the bounding box of whatever it paints, from
        // top-left to bottom-right.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        brush.GradientStops.Add(new GradientStop(start, 0));
        brush.GradientStops.Add(new GradientStop(middle, 0.48));
        brush.GradientStops.Add(new GradientStop(end, 1));
        return brush;
    }

    private static LinearGradientBrush BuildNormalGradient()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(247, 120, 231), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(164, 104, 246), 0.34));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(111, 143, 255), 0.69));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(88, 226, 255), 1));
        return brush;
    }

    private static LinearGradientBrush BuildHudNormalGradient()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(36, 72, 216), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(75, 103, 255), 0.32));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(124, 58, 237), 0.68));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(236, 72, 153), 1));
        return brush;
    }

    /// <summary>
    /// Per-particle constants; Angle is in degrees, and IsFragment switches drawing from a dot to a
    /// tangent stroke.
    /// </summary>
    private readonly record struct RingParticle(
        double Angle,
        double RadialOffset,
        double Size,
        double Alpha,
        double Speed,
        bool IsFragment);
}
