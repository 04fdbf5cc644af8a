/*
 * Boots a selected external USB disk inside QEMU so its boot media can be tried without writing to
 * it. StartBootTest checks the disk in order, finds the QEMU executable, and requires a media
 * manifest whose hardware identity matches and whose license is still fresh. It then starts QEMU
 * on the raw physical drive with -snapshot, so guest writes go to a temporary overlay. Every
 * outcome, including an exception, comes back as a ToolOperationResult instead of being thrown.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;

namespace GallaRia.Services;

public sealed class QemuBootTestService
{
    private readonly WinPeManifestService _manifestService = new(new AppPaths());
    public ToolOperationResult StartBootTest(GallaRia.Models.DiskInfo? disk, IProgress<string>? progress = null)
    {
        if (disk == null) return new ToolOperationResult(false, "Selecione um pendrive ou SSD externo bootável.");
        if (!OperatingSystem.IsWindows()) return new ToolOperationResult(false, "Teste QEMU exige Windows.");
        if (disk.IsProtectedSystemDisk) return new ToolOperationResult(false, "Bloqueado: o disco de sistema/aplicativo não pode ser aberto no QEMU.");
        if (!disk.IsUsb) return new ToolOperationResult(false, "Selecione um pendrive ou SSD externo USB.");
        // The number must parse as a non-negative integer because it becomes the
        // \\.\PhysicalDriveN device path below.
        if (!int.TryParse(disk.Number, out var diskNo) || diskNo < 0) return new ToolOperationResult(false, "Número do disco inválido.");
        var qemu = LocateQemu();
        if (qemu == null) return new ToolOperationResult(false, "QEMU não encontrado. Instale o QEMU para Windows ou adicione qemu-system-x86_64.exe ao PATH.");
        // GetConnectedMedia receives a one-element array, so the only possible match is this
        // disk's own media.
        var media = _manifestService.GetConnectedMedia([disk]).FirstOrDefault(media => media.HardwareIdentityMatches && WinPeManifestService.IsLicenseFresh(media.Manifest));
        if (media == null)
            return new ToolOperationResult(false, "A mídia não possui manifesto válido na partição de boot do WinPE. Recrie ou atualize a mídia antes do teste QEMU.");
        var target = $"\\\\.\\PhysicalDrive{diskNo}";
        // Anything other than letters, digits, underscore, dot or hyphen is stripped so the UID
        // cannot break the comma-separated -smbios value; for example "ab,c d" becomes "abcd".
        var serial = Regex.Replace($"{media.Manifest.MediaUid}", "[^A-Za-z0-9_.-]", "");
        var smbios = "type=1,manufacturer=Lorvimex,product=Lorvimex-QEMU-Boot-Test,serial=" + serial;
        var dataDirectory = Path.Combine(AppContext.BaseDirectory, "LorvimexData");
        Directory.CreateDirectory(dataDirectory);
        var qemuLog = Path.Combine(dataDirectory, "qemu-boot.log");
        // The drive and log paths are quoted to allow spaces. The disk is attached as usb-storage
        // on an EHCI controller with bootindex=0 so it boots first, and accel=tcg runs in software
        // emulation.
        var args = string.Join(" ",
            "-name \"Lorvimex Boot Test\"",
            "-m 4096",
            "-machine q35,accel=tcg",
            "-cpu max",
            "-smp 4",
            "-boot menu=on",
            "-smbios", smbios,
            "-snapshot",
            "-D", $"\"{qemuLog}\"",
            "-d guest_errors",
            "-drive", $"file=\"{target}\",format=raw,if=none,id=brudboot",
            "-device usb-ehci,id=ehci",
            "-device usb-storage,drive=brudboot,bootindex=0");
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = qemu,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.WorkingDirectory = Path.GetDirectoryName(qemu) ?? AppContext.BaseDirectory;
            using var process = System.Diagnostics.Process.Start(startInfo)
                ?? throw new InvalidOperationException("O Windows não iniciou o processo do QEMU.");
            // If QEMU exits within 2 seconds, this counts as a failed start and reports the exit
            // code. Otherwise QEMU is left running, and disposing the Process object only releases
            // the handle.
            if (process.WaitForExit(2000))
                return new ToolOperationResult(false, $"O QEMU encerrou antes de iniciar (código {process.ExitCode}). Consulte {qemuLog}.");
            if (progress != null) progress.Report($"QEMU iniciado para Disco {diskNo} em snapshot temporário; alterações serão descartadas.");
            return new ToolOperationResult(true, $"QEMU iniciado para Disco {diskNo}.");
        }
        catch (Exception ex)
        {
            return new ToolOperationResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Returns the first path that exists: Program Files, then Program Files (x86), then each PATH
    /// directory in order; returns null if there is no match.
    /// </summary>
    internal static string? LocateQemu()
    {
        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "qemu", "qemu-system-x86_64.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "qemu", "qemu-system-x86_64.exe")
        };
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        candidates.AddRange(path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(directory => Path.Combine(directory, "qemu-system-x86_64.exe")));
        return candidates.FirstOrDefault(System.IO.File.Exists);
    }
}
