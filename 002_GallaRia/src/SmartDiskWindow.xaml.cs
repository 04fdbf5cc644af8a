/*
 * Code-behind for a borderless disk-status window. The window can be dragged, minimized and
 * closed. It opens at most one live benchmark window for the disk selected in the shared
 * MainViewModel. `_benchmarkWindow` tracks that child: it is set when the window opens and cleared
 * when the window closes.
 */
using System.Windows;
using System.Windows.Input;
using GallaRia.Services;
using GallaRia.ViewModels;

namespace GallaRia;

public partial class SmartDiskWindow : Window
{
    /// <summary>
    /// Holds the open benchmark window, or null when none is open. The Closed handler in
    /// StartPerformanceTest resets it to null.
    /// </summary>
    private DiskBenchmarkWindow? _benchmarkWindow;

    public SmartDiskWindow()
    {
        InitializeComponent();
    }

    private void DragSmartWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void MinimizeSmartWindow(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseSmartWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void StartPerformanceTest(object sender, RoutedEventArgs e)
    {
        // The property pattern passes only when DataContext is a MainViewModel and
        // SelectedSmartDisk is not null. It also captures the disk for the constructor below.
        if (DataContext is not MainViewModel { SelectedSmartDisk: { } disk })
        {
            MessageBox.Show(
                LocalizationService.Translate("Selecione um disco antes de abrir o benchmark."),
                LocalizationService.Translate("Benchmark de Disco - Lorvimex CloneMaster+"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Reuses a benchmark window that is still showing instead of opening a second one.
        if (_benchmarkWindow is { IsVisible: true })
        {
            _benchmarkWindow.Activate();
            return;
        }

        _benchmarkWindow = new DiskBenchmarkWindow(disk);
        // Clearing the field when the window closes lets the next click build a fresh window.
        _benchmarkWindow.Closed += (_, _) => _benchmarkWindow = null;
        _benchmarkWindow.Show();
        _benchmarkWindow.Activate();
    }
}
