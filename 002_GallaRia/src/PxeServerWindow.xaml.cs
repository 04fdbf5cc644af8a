/*
 * Drives a PXE server service from a borderless window that can hide behind a system-tray icon. A
 * 2-second timer polls the service's assessment and repaints the ready and running panels, the
 * activity log and the tray menu from a small set of state flags. Start, resume, pause and stop
 * all pass through one guarded async method that shows a busy overlay, keeps the last result
 * message and always refreshes afterwards. Closing while the server is running, paused, busy or
 * mid-cleanup is cancelled and turned into a stop followed by an approved close.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GallaRia.Services;
using GallaRia.ViewModels;
using Forms = System.Windows.Forms;
using Icon = System.Drawing.Icon;

namespace GallaRia;

public partial class PxeServerWindow : Window
{
    /// <summary>
    /// Start covers both a fresh publish and resuming a paused server; _isPaused decides which one
    /// runs.
    /// </summary>
    private enum ServerAction
    {
        Start,
        Pause,
        Stop
    }

    private readonly PxeServerService _service = new();
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Set only while RunServerActionAsync runs, so the overlay's cancel button and the Closed
    /// handler can cancel it.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Local time when polling first saw the service running; it anchors the activity log and is
    /// cleared once the service stops.
    /// </summary>
    private DateTimeOffset? _serviceStartedAt;
    /// <summary>
    /// True while a server action awaits; it blocks polling, further actions and the close-by-stop
    /// path.
    /// </summary>
    private bool _isBusy;
    private bool _isRunning;
    /// <summary>
    /// Set by a pause and cleared by resume, stop, or any poll that finds the service running.
    /// </summary>
    private bool _isPaused;
    private bool _canStart;
    /// <summary>
    /// Set before StopAsync and cleared only when it completes, so a failed or cancelled stop keeps
    /// start disabled and close guarded.
    /// </summary>
    private bool _cleanupPending;
    /// <summary>
    /// Lets OnClosing pass without stopping the server; set only just before a deliberate Close.
    /// </summary>
    private bool _closeApproved;
    private Forms.NotifyIcon? _tray;
    private Forms.ContextMenuStrip? _trayMenu;
    private Icon? _trayIcon;
    private Forms.ToolStripMenuItem? _trayStart;
    private Forms.ToolStripMenuItem? _trayPause;
    private Forms.ToolStripMenuItem? _trayClose;
    /// <summary>
    /// Shown in place of the service status until the next action clears it; null means the
    /// assessment's own status is shown.
    /// </summary>
    private string? _lastOperationMessage;
    private bool _lastOperationFailed;

    public PxeServerWindow()
    {
        InitializeComponent();
        // The logo is read from an assets folder beside the executable only if the file exists;
        // otherwise the XAML default stays.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "assets", "ico-gallaria.ico");
        if (File.Exists(logoPath))
            TitleLogo.Source = BitmapFrame.Create(new Uri(logoPath));

        Loaded += (_, _) =>
        {
            // ApplyTheme must run before the first refresh, because RefreshAssessment looks up the
            // Muted and Danger brushes it sets.
            ApplyTheme();
            RefreshAssessment();
            _refreshTimer.Start();
        };
        _refreshTimer.Tick += (_, _) => RefreshAssessment();
        // The tray objects exist only after the first minimize, so each may still be null here.
        Closed += (_, _) =>
        {
            _refreshTimer.Stop();
            _operationCancellation?.Cancel();
            _tray?.Dispose();
            _trayMenu?.Dispose();
            _trayIcon?.Dispose();
        };
    }

    /// <summary>
    /// Polls the service and derives the flags and all visible text from the assessment. It is
    /// skipped while an action runs, because that action's finally block calls it again once done.
    /// </summary>
    private void RefreshAssessment()
    {
        if (_isBusy)
            return;

        // Comparing with the previous poll stamps the start once: false then true sets
        // _serviceStartedAt, true then true keeps it, and any false clears it.
        var wasRunning = _isRunning;
        var assessment = _service.Assess();
        _isRunning = assessment.IsRunning;
        if (_isRunning)
            _isPaused = false;

        _canStart = assessment.IsReady;
        if (_isRunning && !wasRunning)
            _serviceStartedAt = DateTimeOffset.Now;
        else if (!_isRunning)
            _serviceStartedAt = null;

        ReadyPanel.Visibility = _isRunning ? Visibility.Collapsed : Visibility.Visible;
        RunningPanel.Visibility = _isRunning ? Visibility.Visible : Visibility.Collapsed;

        InterfaceText.Text = string.IsNullOrWhiteSpace(assessment.NetworkInterface)
            ? T("Nenhuma interface de rede disponível")
            : $"{assessment.NetworkInterface}  •  {assessment.ServerIpv4}";
        // Status text priority is the last action message, then the paused note, then the ready
        // hint, then the service's own status; the colour is Danger only for a failed action or an
        // unready service.
        ReadyStatusText.Text = T(_lastOperationMessage ?? (_isPaused
            ? "Servidor PXE pausado."
            : assessment.IsReady
                ? "Tudo será configurado automaticamente ao iniciar"
                : assessment.Status));
        ReadyStatusText.Foreground = ResourceBrush(_lastOperationMessage is null
            ? assessment.IsReady ? "Muted" : "Danger"
            : _lastOperationFailed ? "Danger" : "Muted");
        StartButton.Content = T(_isPaused ? "Retomar serviço PXE" : "Iniciar Serviço");
        // Start stays disabled during an unfinished stop even when the service reports ready.
        StartButton.IsEnabled = _canStart && !_cleanupPending;
        AllowNetworkBackup.IsEnabled = !_isPaused && !_cleanupPending;
        UpdateTrayMenu();

        var dhcpMode = assessment.EmbeddedDhcp ? "DHCP Lorvimex" : "ProxyDHCP automático";
        RunningAddressText.Text =
            $"{T("Servidor")} {assessment.ServerIpv4}  •  {T(dhcpMode)}  •  {T("HTTP acelerado")}";

        // The log is rebuilt on every poll and scrolled to its newest line.
        ActivityList.ItemsSource = BuildActivityLines(assessment);
        if (ActivityList.Items.Count > 0)
            ActivityList.ScrollIntoView(ActivityList.Items[^1]);
    }

    /// <summary>
    /// Builds two fixed lines stamped at the start time and one second later, then one line per
    /// client ordered by last-seen time. Without a recorded start the current time is used, so
    /// those two lines move with each poll. A client last seen at 14:02:05 UTC prints that time in
    /// local time, its IP padded to 15 columns, its MAC and its translated stage, with placeholders
    /// for a blank IP or MAC.
    /// </summary>
    private IReadOnlyList<string> BuildActivityLines(PxeServerAssessment assessment)
    {
        var startedAt = _serviceStartedAt ?? DateTimeOffset.Now;
        var lines = new List<string>
        {
            $"{startedAt:HH:mm:ss}    {T("Iniciando rede PXE do Lorvimex...")}",
            $"{startedAt.AddSeconds(1):HH:mm:ss}    {T("Serviço iniciado. Aguardando conexão...")}"
        };

        foreach (var client in assessment.Clients.OrderBy(item => item.LastSeenUtc))
        {
            var localTime = client.LastSeenUtc.ToLocalTime();
            var ip = string.IsNullOrWhiteSpace(client.IpAddress) ? "IP aguardando" : client.IpAddress;
            var mac = string.IsNullOrWhiteSpace(client.MacAddress) ? "MAC aguardando" : client.MacAddress;
            lines.Add($"{localTime:HH:mm:ss}    {ip,-15}  {mac}  •  {T(client.Stage)}");
        }

        return lines;
    }

    /// <summary>
    /// The stop button sends Stop; any other sender sends Start, which resumes instead when paused.
    /// </summary>
    private async void StartStopClick(object sender, RoutedEventArgs e)
    {
        await RunServerActionAsync(sender == StopButton ? ServerAction.Stop : ServerAction.Start);
    }

    /// <summary>
    /// Returns false at once if another action runs, if Start is asked while running, unready or
    /// mid-cleanup, or if Pause is asked while stopped. Cancellation and errors also return false
    /// with their message kept; only errors set _lastOperationFailed, which decides whether
    /// ShowServerActionError shows anything.
    /// </summary>
    private async Task<bool> RunServerActionAsync(ServerAction action)
    {
        if (_isBusy)
            return false;

        if (action == ServerAction.Start && (_isRunning || !_canStart || _cleanupPending))
            return false;

        if (action == ServerAction.Pause && !_isRunning)
            return false;

        _isBusy = true;
        // Clearing the previous result lets the next refresh show the service status again unless
        // this action leaves a new message.
        _lastOperationMessage = null;
        _lastOperationFailed = false;
        using var cancellation = new CancellationTokenSource();
        _operationCancellation = cancellation;
        BusyOverlay.Visibility = Visibility.Visible;
        // Only a fresh publish can be cancelled from the overlay; stop, pause and resume cannot.
        CancelBusyButton.IsEnabled = action == ServerAction.Start && !_isPaused;
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        UpdateTrayMenu();

        try
        {
            switch (action)
            {
                case ServerAction.Stop:
                    BusyTitleText.Text = T("Parando serviço PXE");
                    BusyStatusText.Text = T("Encerrando as conexões e removendo a configuração temporária de rede...");
                    // Marked before awaiting, so a StopAsync that throws or is cancelled leaves
                    // the flag set and start blocked.
                    _cleanupPending = true;
                    await _service.StopAsync(cancellation.Token);
                    _cleanupPending = false;
                    _isPaused = false;
                    break;
                case ServerAction.Pause:
                    BusyTitleText.Text = T("Pausando serviço PXE");
                    BusyStatusText.Text = T("A configuração atual será mantida para retomar o serviço.");
                    await _service.PauseAsync(cancellation.Token);
                    _isPaused = true;
                    break;
                // A paused server resumes with its prepared WinPE; only an unpaused Start reaches
                // the default branch and publishes.
                case ServerAction.Start when _isPaused:
                    BusyTitleText.Text = T("Retomando serviço PXE");
                    BusyStatusText.Text = T("Iniciando o serviço com o WinPE já preparado.");
                    await _service.ResumeAsync(cancellation.Token);
                    _isPaused = false;
                    break;
                default:
                    BusyTitleText.Text = T("Criando WinPE");
                    BusyStatusText.Text = T("Preparando o ambiente de recuperação e configurando o serviço PXE. Aguarde alguns minutos.");
                    // Progress created on the UI thread posts each service message back to it, so
                    // the busy text can be set directly.
                    var progress = new Progress<string>(message => BusyStatusText.Text = T(message));
                    await _service.PublishAsync(
                        allowDynamicProvisioning: true,
                        progress,
                        cancellation.Token,
                        enableNetworkBackup: AllowNetworkBackup.IsChecked == true);
                    break;
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            _lastOperationMessage = "Operação cancelada. Nenhuma configuração incompleta será mantida.";
            return false;
        }
        catch (Exception exception)
        {
            _lastOperationMessage = exception.Message;
            _lastOperationFailed = true;
            return false;
        }
        finally
        {
            // StopButton is re-enabled unconditionally, while StartButton and the tray items take
            // their state from the refresh that runs after _isBusy is cleared.
            _operationCancellation = null;
            BusyOverlay.Visibility = Visibility.Collapsed;
            StopButton.IsEnabled = true;
            _isBusy = false;
            RefreshAssessment();
        }
    }

    /// <summary>
    /// Does nothing when no action is running.
    /// </summary>
    private void CancelBusyClick(object sender, RoutedEventArgs e)
    {
        _operationCancellation?.Cancel();
    }

    private void HelpClick(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            T("Clique em Iniciar Serviço e ative o boot pela rede no computador cliente. O Lorvimex configura automaticamente o DHCP isolado, o TFTP, o HTTP e o WinPE. O boot PXE inicial usa uma conexão de rede cabeada."),
            T("Ajuda do Lorvimex PXE Boot"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void DragToolWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Any minimize of a visible window sends it to the tray instead of the taskbar.
        if (WindowState == WindowState.Minimized && IsVisible)
            MoveToTray();
    }

    private void MinimizeToolWindow(object sender, RoutedEventArgs e)
    {
        MoveToTray();
    }

    private void CloseToolWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Refuses an unapproved close while work or a live server remains. When no action is running
    /// it queues StopAndCloseAsync, which stops the server and closes again with approval; during
    /// an action the close is simply refused.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_closeApproved && (_isBusy || _isRunning || _isPaused || _cleanupPending))
        {
            e.Cancel = true;
            if (!_isBusy)
                _ = Dispatcher.InvokeAsync(StopAndCloseAsync);
        }
        base.OnClosing(e);
    }

    internal void CloseForApplicationExit()
    {
        // Approving first makes OnClosing let the close through without stopping the server.
        _closeApproved = true;
        Close();
    }

    internal void RestoreFromTray()
    {
        if (_tray is not null)
            _tray.Visible = false;
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The tray icon is shown before Hide so the window never disappears without a way back.
    /// </summary>
    private void MoveToTray()
    {
        EnsureTrayIcon();
        UpdateTrayMenu();
        _tray!.Visible = true;
        Hide();
    }

    /// <summary>
    /// Creates the tray icon and menu once; later calls return early. A missing embedded icon
    /// throws, and a clone is kept because the source icon and its stream are disposed when this
    /// method ends. Start and Pause go through RunTrayActionAsync so failures surface as a dialog,
    /// and Close stops the server before closing.
    /// </summary>
    private void EnsureTrayIcon()
    {
        if (_tray is not null)
            return;

        using var stream = typeof(PxeServerWindow).Assembly.GetManifestResourceStream("Lorvimex.Pxe.TrayIcon.ico")
            ?? throw new InvalidOperationException("Ícone do servidor PXE não encontrado.");
        using var source = new Icon(stream);
        _trayIcon = (Icon)source.Clone();
        _trayMenu = new Forms.ContextMenuStrip();
        var open = new Forms.ToolStripMenuItem(T("Abrir painel PXE"));
        open.Click += (_, _) => RestoreFromTray();
        _trayStart = new Forms.ToolStripMenuItem();
        _trayStart.Click += async (_, _) => await RunTrayActionAsync(ServerAction.Start);
        _trayPause = new Forms.ToolStripMenuItem(T("Pausar serviço PXE"));
        _trayPause.Click += async (_, _) => await RunTrayActionAsync(ServerAction.Pause);
        _trayClose = new Forms.ToolStripMenuItem(T("Fechar e parar PXE"));
        _trayClose.Click += async (_, _) => await StopAndCloseAsync();
        _trayMenu.Items.AddRange([
            open,
            new Forms.ToolStripSeparator(),
            _trayStart,
            _trayPause,
            _trayClose
        ]);
        _tray = new Forms.NotifyIcon
        {
            Icon = _trayIcon,
            Text = T("Servidor PXE - Lorvimex CloneMaster+"),
            ContextMenuStrip = _trayMenu
        };
        _tray.DoubleClick += (_, _) => RestoreFromTray();
    }

    /// <summary>
    /// Mirrors the window's buttons in the tray menu and does nothing before the tray exists. Start
    /// needs idle, stopped, ready and no pending cleanup; Pause needs idle and running; Close needs
    /// only idle.
    /// </summary>
    private void UpdateTrayMenu()
    {
        if (_trayStart is null || _trayPause is null || _trayClose is null)
            return;
        _trayStart.Text = T(_isPaused ? "Retomar serviço PXE" : "Iniciar serviço PXE");
        _trayStart.Enabled = !_isBusy && !_isRunning && _canStart && !_cleanupPending;
        _trayPause.Enabled = !_isBusy && _isRunning;
        _trayClose.Enabled = !_isBusy;
    }

    /// <summary>
    /// The tray has no status line, so a failed action is reported in a message box instead.
    /// </summary>
    private async Task RunTrayActionAsync(ServerAction action)
    {
        if (!await RunServerActionAsync(action))
            ShowServerActionError();
    }

    /// <summary>
    /// Refreshes the flags, stops the server if anything is live, then closes with approval.
    /// shouldStop ends true only when a needed stop was refused or did not finish, and then the
    /// window stays open and any error is shown.
    /// </summary>
    private async Task StopAndCloseAsync()
    {
        if (_isBusy || _closeApproved)
            return;

        RefreshAssessment();
        var shouldStop = _isRunning || _isPaused || _cleanupPending;
        if (shouldStop)
            shouldStop = !await RunServerActionAsync(ServerAction.Stop);
        if (shouldStop)
        {
            ShowServerActionError();
            return;
        }

        _closeApproved = true;
        Close();
    }

    /// <summary>
    /// A cancellation leaves _lastOperationFailed false and shows nothing. The window is restored
    /// first so the dialog has a visible owner.
    /// </summary>
    private void ShowServerActionError()
    {
        if (!_lastOperationFailed || string.IsNullOrWhiteSpace(_lastOperationMessage))
            return;

        RestoreFromTray();
        MessageBox.Show(this, T(_lastOperationMessage), T(Title), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private Brush ResourceBrush(string key) => (Brush)Resources[key];

    private static string T(string value) => LocalizationService.Translate(value);

    /// <summary>
    /// Any DataContext other than a MainViewModel with IsDarkLiquidTheme set, including null, gives
    /// the light brushes. The theme is applied once on load by replacing entries in the window's
    /// own resources.
    /// </summary>
    private void ApplyTheme()
    {
        var dark = DataContext is MainViewModel { IsDarkLiquidTheme: true };
        Resources["WindowBackground"] = Solid(dark ? "#FF030A18" : "#FFFFFFFF");
        Resources["HeaderBackground"] = Solid(dark ? "#FF071226" : "#FFF5F6F8");
        Resources["Text"] = Solid(dark ? "#FFF7F9FF" : "#FF172033");
        Resources["Muted"] = Solid(dark ? "#FFAAB5CD" : "#FF758198");
        Resources["Panel"] = Solid(dark ? "#FF07142B" : "#FFFFFFFF");
        Resources["PanelAlt"] = Solid(dark ? "#FF0B1A35" : "#FFF7F9FC");
        Resources["Stroke"] = Solid(dark ? "#FF29456F" : "#FFD7DEE9");
        Resources["Accent"] = Solid(dark ? "#FF6FA8FF" : "#FF1389F8");
        Resources["Success"] = Solid(dark ? "#FF32D6A4" : "#FF168B6A");
        Resources["Danger"] = Solid(dark ? "#FFFF5B8C" : "#FFDF3E68");
        Resources["PrimaryAction"] = Gradient(
            dark ? "#FF275EFF" : "#FF1976F3",
            dark ? "#FF8B2EF4" : "#FF0E96FA");
        Resources["StopAction"] = Gradient(
            dark ? "#FF9E1E55" : "#FFC62758",
            dark ? "#FFE43F7D" : "#FFEC4C78");
    }

    private static SolidColorBrush Solid(string value)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    }

    /// <summary>
    /// Horizontal gradient: start colour at the left edge, end colour at the right, across the full
    /// width at mid-height.
    /// </summary>
    private static LinearGradientBrush Gradient(string start, string end)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5)
        };
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(start), 0));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(end), 1));
        return brush;
    }
}
