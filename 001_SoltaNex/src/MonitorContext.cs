/*
 * Runs a system-tray icon that polls a shared JSON event file every four seconds and shows new
 * automation events as balloon tips. The constructor resolves the paths and restores the
 * last-shown timestamp from a per-user state file. It then builds a menu whose labels follow the
 * saved language setting, starts the timer and checks once at once. Each check shows the oldest
 * event newer than that timestamp, advances the timestamp and saves it. The menu and a
 * double-click launch the main executable, and exiting stops the timer and removes the icon.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace SoltaNex;

internal sealed class MonitorContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 4000 };
    private readonly string _installDirectory;
    private readonly string _eventsFile;
    private readonly string _stateFile;
    /// <summary>
    /// Creation time of the last event shown; only events strictly later than this are displayed,
    /// and it is written to the state file after every check.
    /// </summary>
    private DateTimeOffset _lastSeen;

    public MonitorContext()
    {
        // Resolves to the parent of the folder holding this executable, where the main program and
        // its icon are looked for.
        _installDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        _eventsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvimex", "CloneMaster", "automation-notifications.json");
        var stateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GallaRia");
        Directory.CreateDirectory(stateDirectory);
        _stateFile = Path.Combine(stateDirectory, "automation-monitor.state");
        _lastSeen = LoadLastSeen();

        var menu = new ContextMenuStrip();
        var englishLanguage = IsEnglishLanguage();
        var openItem = new ToolStripMenuItem(englishLanguage ? "Open Lorvimex CloneMaster+" : "Abrir Lorvimex CloneMaster+");
        openItem.Click += (_, _) => OpenApplication();
        var exitItem = new ToolStripMenuItem(englishLanguage ? "Exit monitor" : "Encerrar monitor");
        exitItem.Click += (_, _) => ExitThread();
        menu.Items.Add(openItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);

        _notifyIcon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Lorvimex Automation",
            Visible = true,
            ContextMenuStrip = menu
        };
        _notifyIcon.DoubleClick += (_, _) => OpenApplication();
        _timer.Tick += (_, _) => CheckNotifications();
        _timer.Start();
        // Checks once right away so a pending event shows without waiting for the first
        // four-second tick.
        CheckNotifications();
    }

    private static bool IsEnglishLanguage()
    {
        try
        {
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GallaRia", "settings.json");
            if (!File.Exists(settingsPath)) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            // Any value starting with "en", such as "en-US", selects English; a missing file, a
            // missing property or unreadable JSON falls back to the Portuguese labels.
            return document.RootElement.TryGetProperty("Language", out var language)
                && language.GetString()?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch
        {
            return false;
        }
    }

    protected override void ExitThreadCore()
    {
        _timer.Stop();
        _timer.Dispose();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.ExitThreadCore();
    }

    private void CheckNotifications()
    {
        foreach (var item in LoadEvents().Where(item => item.CreatedAtUtc > _lastSeen).OrderBy(item => item.CreatedAtUtc))
        {
            _notifyIcon.BalloonTipTitle = item.Title;
            _notifyIcon.BalloonTipText = item.Message;
            // "error" and "warning" are matched ignoring case; any other tone shows the info icon.
            _notifyIcon.BalloonTipIcon = item.Tone.Equals("error", StringComparison.OrdinalIgnoreCase)
                ? ToolTipIcon.Error
                : item.Tone.Equals("warning", StringComparison.OrdinalIgnoreCase) ? ToolTipIcon.Warning : ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(5000);
            _lastSeen = item.CreatedAtUtc;
            // Stops after the oldest new event, so with three pending events the last one appears
            // on the third tick, about eight seconds after the first.
            break;
        }
        SaveLastSeen();
    }

    private IReadOnlyList<AutomationEvent> LoadEvents()
    {
        try
        {
            return File.Exists(_eventsFile)
                ? JsonSerializer.Deserialize<List<AutomationEvent>>(File.ReadAllText(_eventsFile)) ?? []
                : [];
        }
        catch (IOException) { return []; }
        catch (JsonException) { return []; }
    }

    private DateTimeOffset LoadLastSeen()
    {
        try
        {
            // Without a readable saved timestamp, events from the last ten minutes are still
            // shown; a failure while reading the file starts from the current time instead.
            return File.Exists(_stateFile) && DateTimeOffset.TryParse(File.ReadAllText(_stateFile), out var value)
                ? value
                : DateTimeOffset.UtcNow.AddMinutes(-10);
        }
        catch { return DateTimeOffset.UtcNow; }
    }

    private void SaveLastSeen()
    {
        try { File.WriteAllText(_stateFile, _lastSeen.ToString("O")); }
        catch { }
    }

    private void OpenApplication()
    {
        var path = Path.Combine(_installDirectory, "Lorvimex.CloneMaster.11.exe");
        if (!File.Exists(path)) return;
        try
        {
            // The runas verb asks for elevation; a declined prompt or a failed start is ignored.
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch { }
    }

    private Icon LoadIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Path.Combine(_installDirectory, "Lorvimex.CloneMaster.11.exe")) ?? SystemIcons.Application;
        }
        catch { return SystemIcons.Application; }
    }

    private sealed class AutomationEvent
    {
        public DateTimeOffset CreatedAtUtc { get; set; }
        public string Title { get; set; } = "Lorvimex Automation";
        public string Message { get; set; } = "";
        public string Tone { get; set; } = "info";
    }
}
