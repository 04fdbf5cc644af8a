/*
 * Completion card whose entrance animation is driven by the caller's frame time, not by WPF
 * storyboards. Setting IsActive in either direction resets every animated element to its starting
 * state. While active, each AdvanceAnimation call adds to an elapsed-time counter. From that
 * counter it derives staggered eased values: content fades and grows first, then the check mark
 * pops with an overshoot, then the text fades in. The glow rises and falls once.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaRia.Views;

public partial class CloneCompletedView : UserControl
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(CloneCompletedView), new FrameworkPropertyMetadata(false, OnIsActiveChanged));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(CloneCompletedView), new FrameworkPropertyMetadata("Clonagem concluída"));
    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(CloneCompletedView), new FrameworkPropertyMetadata("com sucesso!"));
    public static readonly DependencyProperty DurationProperty =
        DependencyProperty.Register(nameof(Duration), typeof(string), typeof(CloneCompletedView), new FrameworkPropertyMetadata(string.Empty));

    /// <summary>
    /// Seconds accumulated since the last reset. Only AdvanceAnimation increases it, and
    /// ResetAnimation zeroes it.
    /// </summary>
    private double elapsedSeconds;

    public CloneCompletedView()
    {
        InitializeComponent();
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string Duration
    {
        get => (string)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    public void AdvanceAnimation(double elapsed)
    {
        if (!IsActive) return;
        // Negative deltas are ignored, so the counter never runs backwards.
        elapsedSeconds += Math.Max(0, elapsed);
        // Each phase maps its own time window to 0–1. Content runs from 0.10 s to 0.38 s, the
        // check from 0.16 s to 0.59 s, and the text from 0.34 s to 0.64 s. Values stay at 0 before
        // a window and at 1 after it.
        var contentValue = SmoothStep((elapsedSeconds - .1) / .28);
        var checkValue = BackOut((elapsedSeconds - .16) / .43);
        var textValue = SmoothStep((elapsedSeconds - .34) / .30);

        CompletionContent.Opacity = contentValue;
        ContentScale.ScaleX = ContentScale.ScaleY = .92 + contentValue * .08;
        CheckScale.ScaleX = CheckScale.ScaleY = .35 + checkValue * .65;
        // Half a sine over 0.10–0.82 s: the glow rises to 0.82 at about 0.46 s and returns to 0.
        CheckGlow.Opacity = Math.Clamp(Math.Sin(Math.Clamp((elapsedSeconds - .10) / .72, 0, 1) * Math.PI) * .82, 0, .82);
        CompletionText.Opacity = textValue;
    }

    private static void OnIsActiveChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        ((CloneCompletedView)dependencyObject).ResetAnimation();
    }

    private void ResetAnimation()
    {
        elapsedSeconds = 0;
        CompletionContent.Opacity = 0;
        ContentScale.ScaleX = ContentScale.ScaleY = .92;
        CheckScale.ScaleX = CheckScale.ScaleY = .35;
        CheckGlow.Opacity = 0;
        CompletionText.Opacity = 0;
    }

    /// <summary>
    /// Cubic ease with zero slope at both ends. For example, 0.5 maps to 0.5 and 0.25 maps to
    /// 0.156.
    /// </summary>
    private static double SmoothStep(double value)
    {
        value = Math.Clamp(value, 0, 1);
        return value * value * (3 - 2 * value);
    }

    /// <summary>
    /// Back-out ease: 0 maps to 0 and 1 maps to 1, but it overshoots in between. At 0.8 it gives
    /// about 1.047, so the check scale briefly reaches about 1.03 before settling at 1.
    /// </summary>
    private static double BackOut(double value)
    {
        value = Math.Clamp(value, 0, 1);
        var overshoot = value - 1;
        return 1 + 2.70158 * overshoot * overshoot * overshoot + 1.70158 * overshoot * overshoot;
    }
}
