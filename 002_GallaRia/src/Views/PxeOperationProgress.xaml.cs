/*
 * Shows a percentage as a horizontal fill by scaling a transform's X axis from 0 to 1. Setting
 * Value calls UpdateBar through the dependency property callback. UpdateBar sets the final scale
 * at once and adds a short catch-up animation only for forward moves.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaRia.Views;

public partial class PxeOperationProgress : UserControl
{
    /// <summary>
    /// The default is 0, and the callback fires only when the value changes, not for the default.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(PxeOperationProgress), new PropertyMetadata(0d, (element, args) => ((PxeOperationProgress)element).UpdateBar((double)args.NewValue)));

    public PxeOperationProgress()
    {
        InitializeComponent();
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private void UpdateBar(double percent)
    {
        var fromScale = FillScale.ScaleX;
        // The value is clamped to the range 0 to 100, so 150 becomes scale 1 and -5 becomes 0.
        var toScale = Math.Clamp(percent, 0, 100) / 100d;
        // Clearing any running animation first lets the local ScaleX assignment take effect,
        // because a held animation would otherwise override it.
        FillScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        FillScale.ScaleX = toScale;
        // The fill animates only when the control is visible, growing, not yet full, and system
        // client-area animation is on. For example, 40 to 55 animates from 0.4 to 0.55 over 75 ms,
        // while drops and jumps to 100 snap straight to the new value.
        if (!IsVisible || toScale <= fromScale || toScale >= 1 || !SystemParameters.ClientAreaAnimation) return;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(
            fromScale, toScale,
            new Duration(TimeSpan.FromMilliseconds(75)))
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        };
        // This caps the animation at 30 frames per second.
        System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(anim, 30);
        FillScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);
    }
}
