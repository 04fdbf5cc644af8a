/*
 * Code-behind for two clone-progress overlay controls with the same structure. Each one moves
 * keyboard focus to a sensible button when it becomes visible. On every AdvanceAnimation call,
 * each forwards the caller's elapsed time to five animated child controls, so the caller drives
 * all timing. The two differ in the guard inside AdvanceAnimation and in ApplyEquipmentPalette.
 */
using System.Windows;
using System.Windows.Controls;
using GallaRia.Controls;

namespace GallaRia.Views;

public partial class CloneProcessOverlay : UserControl
{
    public CloneProcessOverlay()
    {
        InitializeComponent();
        // The handler acts only when the overlay becomes visible, not when it hides.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) return;
            // Focus is queued on the dispatcher rather than set inside the event, so it runs after
            // the visibility change has been processed and the child buttons' states are current.
            Dispatcher.BeginInvoke(() =>
            {
                // Focus order: a visible, enabled Cancel button first, then a visible Acknowledge
                // button, and otherwise the overlay itself.
                if (CancelOperationButton.IsVisible && CancelOperationButton.IsEnabled) CancelOperationButton.Focus();
                else if (AcknowledgeOperationButton.IsVisible) AcknowledgeOperationButton.Focus();
                else Focus();
            });
        };
    }

    public void AdvanceAnimation(double elapsedSeconds)
    {
        // A hidden overlay skips all animation work.
        if (!IsVisible) return;
        FlowControl.AdvanceAnimation(elapsedSeconds);
        AlienTelemetry.AdvanceAnimation(elapsedSeconds);
        RingControl.AdvanceAnimation(elapsedSeconds);
        CompletionBurst.AdvanceAnimation(elapsedSeconds);
        CompletedView.AdvanceAnimation(elapsedSeconds);
    }

    public void ApplyEquipmentPalette(bool enabled)
    {
        RingControl.UseEquipmentPalette = false;
        AlienTelemetry.Visibility = Visibility.Visible;
    }
}

public partial class CloneProcessOverlayClassic : UserControl
{
    public CloneProcessOverlayClassic()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (CancelOperationButton.IsVisible && CancelOperationButton.IsEnabled) CancelOperationButton.Focus();
                else if (AcknowledgeOperationButton.IsVisible) AcknowledgeOperationButton.Focus();
                else Focus();
            });
        };
    }

    public void AdvanceAnimation(double elapsedSeconds)
    {
        // This variant keeps animating while hidden but ignores zero or negative time steps.
        if (elapsedSeconds <= 0) return;
        FlowControl.AdvanceAnimation(elapsedSeconds);
        AlienTelemetry.AdvanceAnimation(elapsedSeconds);
        RingControl.AdvanceAnimation(elapsedSeconds);
        CompletionBurst.AdvanceAnimation(elapsedSeconds);
        CompletedView.AdvanceAnimation(elapsedSeconds);
    }

    public void ApplyEquipmentPalette(bool enabled)
    {
        // Turning the palette on also shows the telemetry panel, and turning it off collapses that
        // panel.
        RingControl.UseEquipmentPalette = enabled;
        AlienTelemetry.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }
}
