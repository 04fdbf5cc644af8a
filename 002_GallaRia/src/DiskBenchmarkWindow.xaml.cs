/*
 * Runs a disk benchmark against a single DiskInfo and shows its results. StartOrCancelBenchmark
 * asks for confirmation, then awaits DiskPerformanceTestService.RunAsync. While the test runs,
 * UpdateProgress receives progress reports and fills the metric rows, and ShowResult writes the
 * final figures. The _testCancellation field doubles as the "test running" flag: the start button
 * and the close button both check it. Closing during a test is deferred until the awaited run has
 * unwound in its finally block.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia;

public partial class DiskBenchmarkWindow : Window
{
    private readonly DiskInfo _disk;
    /// <summary>
    /// Non-null only while a test is in progress. It is created before the await in
    /// StartOrCancelBenchmark and disposed and nulled in that method's finally block.
    /// </summary>
    private CancellationTokenSource? _testCancellation;
    /// <summary>
    /// Set by CloseBenchmarkWindow when the user closes mid-test. The finally block of
    /// StartOrCancelBenchmark reads it so the window closes only after cleanup and UI reset have
    /// run.
    /// </summary>
    private bool _closeAfterCancellation;

    public DiskBenchmarkWindow(DiskInfo disk)
    {
        _disk = disk;
        InitializeComponent();
        LoadWindowIcon();
        DiskNameText.Text = $"Disco {disk.Number} · {disk.Model}";
        DiskDetailsText.Text = $"{disk.BusType}  ·  {disk.SizeLabel}  ·  {disk.HealthStatus}";
    }

    private void LoadWindowIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "assets", "ico-gallaria.ico");
        // Without the icon file, the window keeps its default icon and the title-bar image stays
        // empty.
        if (!File.Exists(iconPath))
            return;

        // OnLoad reads the whole image at creation, so the file is not held open afterwards. The
        // same frame serves as both the window icon and the title-bar image.
        var icon = BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
        Icon = icon;
        WindowIconImage.Source = icon;
    }

    private void DragBenchmarkWindow(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so other buttons are filtered out here.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void MinimizeBenchmarkWindow(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseBenchmarkWindow(object sender, RoutedEventArgs e)
    {
        // Closing now would abandon the running test. Instead, cancellation is requested and the
        // actual Close happens later in StartOrCancelBenchmark's finally block.
        if (_testCancellation is not null)
        {
            _closeAfterCancellation = true;
            _testCancellation.Cancel();
            StatusText.Text = "Cancelando e removendo o arquivo temporário...";
            return;
        }

        Close();
    }

    private async void StartOrCancelBenchmark(object sender, RoutedEventArgs e)
    {
        // A second click while running only requests cancellation. The first, still-awaiting
        // invocation then catches OperationCanceledException and restores the UI.
        if (_testCancellation is not null)
        {
            _testCancellation.Cancel();
            return;
        }

        var authorized = MessageBox.Show(
            LocalizationService.Translate("O benchmark deixará o disco selecionado online. Se ele estiver totalmente sem partições, o Lorvimex criará e formatará uma nova partição NTFS usando todo o espaço. Em volumes existentes, o teste usa apenas um arquivo temporário. Continuar?"),
            LocalizationService.Translate("Benchmark de Disco - Lorvimex CloneMaster+"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (authorized != MessageBoxResult.Yes)
            return;

        ResetResults();
        StartButton.Content = "CANCELAR";
        TestSizeCombo.IsEnabled = false;
        // Assigned before the await so that a click arriving during the test sees a non-null
        // source and cancels instead of starting a second run.
        _testCancellation = new CancellationTokenSource();
        // Progress created on the UI thread posts its callbacks back to that thread, which lets
        // UpdateProgress touch controls directly.
        var progress = new Progress<DiskBenchmarkProgress>(UpdateProgress);

        try
        {
            var result = await DiskPerformanceTestService.RunAsync(_disk, GetSelectedTestSize(), progress, _testCancellation.Token);
            ShowResult(result);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Teste cancelado. O arquivo temporário foi removido.";
            RatingText.Text = "Nenhuma alteração permanente foi feita no disco.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não foi possível concluir: " + ex.Message;
            RatingText.Text = "Verifique a proteção contra gravação e o espaço livre do disco.";
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the button label, combo state
            // and running flag are always reset before any deferred close.
            _testCancellation.Dispose();
            _testCancellation = null;
            StartButton.Content = "INICIAR TESTE";
            TestSizeCombo.IsEnabled = true;
            if (_closeAfterCancellation)
            {
                _closeAfterCancellation = false;
                Close();
            }
        }
    }

    private long GetSelectedTestSize()
    {
        // The selected item's Tag is read as a byte count, e.g. "1073741824". If nothing is
        // selected or the tag is not numeric, the size falls back to 1024·1024·1024 =
        // 1,073,741,824 bytes.
        if (TestSizeCombo.SelectedItem is ComboBoxItem { Tag: string value } && long.TryParse(value, out var sizeInBytes))
            return sizeInBytes;

        return 1024L * 1024L * 1024L;
    }

    private void UpdateProgress(DiskBenchmarkProgress progress)
    {
        BenchmarkProgress.Value = progress.Percent;
        StatusText.Text = progress.Stage;

        // Reports without a value or metric name only move the overall bar and stage text. Metric
        // names not listed below are ignored.
        if (progress.Value is not { } value || string.IsNullOrWhiteSpace(progress.Metric))
            return;

        switch (progress.Metric)
        {
            case "seq-read": UpdateSpeedMetric(SeqReadText, SeqReadProgress, value, progress.MetricPercent); break;
            case "seq-write": UpdateSpeedMetric(SeqWriteText, SeqWriteProgress, value, progress.MetricPercent); break;
            // The 4K read and write percentages also advance the matching access-time bars,
            // alongside the access-read and access-write cases.
            case "4k-read": UpdateSpeedMetric(RandomReadText, RandomReadProgress, value, progress.MetricPercent); AccessReadProgress.Value = progress.MetricPercent; break;
            case "4k-write": UpdateSpeedMetric(RandomWriteText, RandomWriteProgress, value, progress.MetricPercent); AccessWriteProgress.Value = progress.MetricPercent; break;
            case "4k64-read": UpdateSpeedMetric(Random64ReadText, Random64ReadProgress, value, progress.MetricPercent); break;
            case "4k64-write": UpdateSpeedMetric(Random64WriteText, Random64WriteProgress, value, progress.MetricPercent); break;
            // Access times are shown with three decimals, e.g. 0.12345 becomes "0.123 ms".
            case "access-read": AccessReadText.Text = $"{value:0.000} ms"; AccessReadProgress.Value = progress.MetricPercent; break;
            case "access-write": AccessWriteText.Text = $"{value:0.000} ms"; AccessWriteProgress.Value = progress.MetricPercent; break;
        }
    }

    private static void UpdateSpeedMetric(TextBlock textBlock, ProgressBar progressBar, double value, int percent)
    {
        // Speeds are shown with one decimal, e.g. 512.46 becomes "512.5 MB/s".
        textBlock.Text = $"{value:0.0} MB/s";
        progressBar.Value = percent;
    }

    private void ResetResults()
    {
        SeqReadText.Text = SeqWriteText.Text = "-- MB/s";
        RandomReadText.Text = RandomWriteText.Text = "-- MB/s";
        Random64ReadText.Text = Random64WriteText.Text = "-- MB/s";
        AccessReadText.Text = AccessWriteText.Text = "-- ms";
        ReadScoreText.Text = WriteScoreText.Text = TotalScoreText.Text = "--";
        SeqReadProgress.Value = SeqWriteProgress.Value = 0;
        RandomReadProgress.Value = RandomWriteProgress.Value = 0;
        Random64ReadProgress.Value = Random64WriteProgress.Value = 0;
        AccessReadProgress.Value = AccessWriteProgress.Value = 0;
        BenchmarkProgress.Value = 0;
        StatusText.Text = "Preparando benchmark...";
        RatingText.Text = "Aguarde a conclusão para ver o diagnóstico.";
    }

    private void ShowResult(DiskPerformanceTestResult result)
    {
        SeqReadText.Text = $"{result.SequentialReadMegabytesPerSecond:0.0} MB/s";
        SeqWriteText.Text = $"{result.SequentialWriteMegabytesPerSecond:0.0} MB/s";
        RandomReadText.Text = $"{result.Random4KReadMegabytesPerSecond:0.0} MB/s";
        RandomWriteText.Text = $"{result.Random4KWriteMegabytesPerSecond:0.0} MB/s";
        Random64ReadText.Text = $"{result.Random4K64ReadMegabytesPerSecond:0.0} MB/s";
        Random64WriteText.Text = $"{result.Random4K64WriteMegabytesPerSecond:0.0} MB/s";
        AccessReadText.Text = $"{result.ReadAccessMilliseconds:0.000} ms";
        AccessWriteText.Text = $"{result.WriteAccessMilliseconds:0.000} ms";
        // N0 uses the current culture's group separator, e.g. 12345 becomes "12,345" under en-US.
        ReadScoreText.Text = result.ReadScore.ToString("N0");
        WriteScoreText.Text = result.WriteScore.ToString("N0");
        TotalScoreText.Text = result.TotalScore.ToString("N0");
        // On success every bar is forced to 100, whatever percentage was last reported for that
        // metric.
        SeqReadProgress.Value = SeqWriteProgress.Value = 100;
        RandomReadProgress.Value = RandomWriteProgress.Value = 100;
        Random64ReadProgress.Value = Random64WriteProgress.Value = 100;
        AccessReadProgress.Value = AccessWriteProgress.Value = 100;
        BenchmarkProgress.Value = 100;
        StatusText.Text = "Concluído no volume " + result.VolumeRoot;
        RatingText.Text = result.Rating;
    }
}
