/*
 * Runs the built net48 SoltaNex.exe under xvfb-run and Mono as an end-to-end check. It seeds a
 * temporary home with a state file holding a last-seen time, and a machine-wide events file
 * holding one older and one newer event. It then polls the state file until the program has moved
 * it forward to the newer event's time. The finally block kills the process, puts back whatever
 * events file existed before, and removes the temporary home.
 */
using System.Diagnostics;
using Xunit;

namespace SoltaNex.Tests;

public sealed class MonitorTests
{
    // Mono gives CommonApplicationData as /usr/share: the events file of 002 lands there.
    private const string EventsDirectory = "/usr/share/Lorvimex/CloneMaster";

    [Fact]
    public async Task NewEventIsShownAndItsTimeIsKept()
    {
        // Takes the build configuration from the test output path: ".../tests/bin/Debug/net8.0/"
        // is trimmed to ".../net8.0", its parent is ".../Debug", and its name gives "Debug".
        var configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin", configuration!, "net48/SoltaNex.exe"));
        Assert.True(File.Exists(exe), exe);
        var home = Directory.CreateTempSubdirectory("soltanex-home").FullName;
        var stateDirectory = Path.Combine(home, ".local/share/GallaRia");
        Directory.CreateDirectory(stateDirectory);
        var statePath = Path.Combine(stateDirectory, "automation-monitor.state");
        var lastSeen = DateTimeOffset.UtcNow.AddMinutes(-5);
        File.WriteAllText(statePath, lastSeen.ToString("O"));
        var newer = lastSeen.AddMinutes(2);
        Directory.CreateDirectory(EventsDirectory);
        var eventsPath = Path.Combine(EventsDirectory, "automation-notifications.json");
        // The events directory is shared outside the temporary home, so any existing file is kept
        // here and written back in the finally block.
        var previous = File.Exists(eventsPath) ? File.ReadAllText(eventsPath) : null;
        File.WriteAllText(eventsPath, $$"""
            [{"Id":"old","CreatedAtUtc":"{{lastSeen.AddMinutes(-1):O}}","Title":"Antigo","Message":"já visto","Tone":"info"},
             {"Id":"new","CreatedAtUtc":"{{newer:O}}","Title":"Backup agendado concluído","Message":"ok","Tone":"error"}]
            """);

        var start = new ProcessStartInfo("xvfb-run", ["-a", "mono", exe]) { UseShellExecute = false };
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local/share");
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        using var process = Process.Start(start)!;
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // The loop ends on timeout or once the state file parses to exactly the newer event's
            // time; the older event must not be what the state settles on.
            while (DateTime.UtcNow < deadline &&
                   (!DateTimeOffset.TryParse(File.ReadAllText(statePath), out var seen) || seen != newer))
            {
                Assert.False(process.HasExited, "SoltaNex saiu antes de mostrar o evento.");
                await Task.Delay(500);
            }

            Assert.Equal(newer, DateTimeOffset.Parse(File.ReadAllText(statePath)));
            Assert.False(process.HasExited);
        }
        finally
        {
            // Kills the whole tree because xvfb-run starts Mono as a child, and killing only the
            // top process could leave the program running.
            process.Kill(entireProcessTree: true);
            if (previous is null) File.Delete(eventsPath); else File.WriteAllText(eventsPath, previous);
            Directory.Delete(home, true);
        }
    }
}
