/*
 * Chrome handlers for a borderless window: a left-button press on the drag area moves it, and the
 * minimize and close buttons act on this window itself.
 */
using System.Windows;
using System.Windows.Input;

namespace GallaRia;

public partial class QemuBootWindow : Window
{
    public QemuBootWindow()
    {
        InitializeComponent();
    }

    private void DragToolWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void MinimizeToolWindow(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseToolWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
