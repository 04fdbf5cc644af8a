/*
 * Overlay shown during a clone operation. A caller-supplied frame delta accumulates into
 * `animationTime`. From that total it drives several rotating sweeps, pulsing rings, a blinking
 * blip and a horizontal scan beam. It then forwards the same delta to its child ring, burst and
 * completion views. When the overlay becomes visible, keyboard focus goes to the cancel button,
 * the acknowledge button or the overlay itself, in that order of preference.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaRia.Views;

public partial class CloneProcessHudOverlay : UserControl
{
    private double animationTime;

    public CloneProcessHudOverlay()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // The focus choice is queued on the dispatcher rather than made inside the event.
                // It therefore runs after the overlay is shown, when the buttons' IsVisible values
                // reflect that.
                Dispatcher.BeginInvoke(() =>
                {
                    if (CancelOperationButton.IsVisible && CancelOperationButton.IsEnabled)
                    {
                        CancelOperationButton.Focus();
                    }
                    else if (AcknowledgeOperationButton.IsVisible)
                    {
                        AcknowledgeOperationButton.Focus();
                    }
                    else
                    {
                        Focus();
                    }
                });
            }
        };
    }

    public void AdvanceAnimation(double elapsedSeconds)
    {
        // Zero or negative deltas skip the whole frame, child views included.
        if (elapsedSeconds <= 0) return;
        animationTime += elapsedSeconds;
        // Each multiplier is a speed in degrees per second, e.g. 10 means one outer turn every 36
        // s. The negated angles turn counter-clockwise.
        OuterSweepTransform.Angle = animationTime * 10 % 360;
        InnerSweepTransform.Angle = -(animationTime * 17 % 360);
        AlertOrbitTransform.Angle = animationTime * 4.5 % 360;
        RadarSweepTransform.Angle = animationTime * 23 % 360;
        TargetReticleTransform.Angle = -(animationTime * 3.5 % 360);

        var pulseWave = Math.Sin(animationTime * 2.4);
        // The ring-one scale ranges from 0.96 to 1.07 and its opacity from 0.20 to 0.44. Ring two
        // uses the opposite phase, with scale from 0.94 to 1.09.
        var pulse = .96 + (pulseWave + 1) * .055;
        PulseRingOneScale.ScaleX = pulse;
        PulseRingOneScale.ScaleY = pulse;
        PulseRingOne.Opacity = .20 + (pulseWave + 1) * .12;
        var secondPulse = .94 + (Math.Sin(animationTime * 2.4 + Math.PI) + 1) * .075;
        PulseRingTwoScale.ScaleX = secondPulse;
        PulseRingTwoScale.ScaleY = secondPulse;
        PulseRingTwo.Opacity = .12 + (Math.Sin(animationTime * 3.1 + .8) + 1) * .15;
        AlertBlip.Opacity = .38 + (Math.Sin(animationTime * 5.4) + 1) * .30;

        // The beam moves at 145 px/s from -200 to just under 1544, then wraps back to -200, a
        // cycle of about 12 s.
        ScanBeamTransform.X = -200 + (animationTime * 145 % 1744);

        RingControl.AdvanceAnimation(elapsedSeconds);
        CompletionBurst.AdvanceAnimation(elapsedSeconds);
        CompletedView.AdvanceAnimation(elapsedSeconds);
    }

    public void ApplyEquipmentPalette(bool enabled)
    {
        RingControl.UseEquipmentPalette = false;
    }
}
