using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Motor legado das imagens .brudimg: um contêiner WIM com uma imagem por partição e, na
/// última imagem, o JSON <see cref="DiskImageMetadata"/> com o layout do disco de origem.
/// A restauração recria as partições com o PowerShell de armazenamento do Windows, aplica cada
/// imagem com Expand-WindowsImage e termina no mesmo ajuste de layout do Lorvimex Engine.
/// </summary>
public sealed class DiskImageEngine
{
    private const string ProgressPrefix = "LORVIMEX_PROGRESS:";

    public async Task RestoreImageAsync(
        string imagePath,
        DiskInfo target,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken,
        DiskCloneOptions? options = null,
        bool keepOfflineAfterSuccess = false)
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("A restauração de imagens .brudimg requer o Windows (DISM).");
        LorvimexEngineAdapter.EnsureSafeRestoreTarget(target);
        options ??= new DiskCloneOptions();
        var imageFullPath = Path.GetFullPath(imagePath);
        Report(progress, target, "Lendo o layout da imagem legada", 0);

        var metadataJson = await RunPowerShellAsync(BuildMetadataScript(imageFullPath), target, progress, cancellationToken);
        var metadata = JsonSerializer.Deserialize<DiskImageMetadata>(metadataJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("A imagem .brudimg não contém o layout do disco.");
        if (metadata.Partitions.Count == 0)
            throw new InvalidOperationException("A imagem .brudimg não possui partições para restaurar.");
        var reservedFreeBytes = options.LayoutMode == CloneLayoutMode.LeaveFreeSpace ? options.ReservedFreeSpaceBytes : 0;
        var requiredBytes = metadata.Partitions.Max(partition => partition.Offset + partition.SizeBytes);
        if (options.LayoutMode == CloneLayoutMode.KeepOriginal && requiredBytes > target.SizeBytes)
            throw new InvalidOperationException("O destino é menor que o layout original da imagem .brudimg.");

        await RunPowerShellAsync(
            BuildRestoreScript(metadata, imageFullPath, int.Parse(target.Number, CultureInfo.InvariantCulture), options.LayoutMode == CloneLayoutMode.KeepOriginal, reservedFreeBytes),
            target,
            progress,
            cancellationToken);
        await WindowsRestoreLayoutService.ApplyAsync(
            target, options.LayoutMode, metadata.SizeBytes, reservedFreeBytes,
            keepOfflineAfterSuccess, progress, cancellationToken);
        Report(progress, target, "Restauração concluída", 100);
    }

    internal static string BuildMetadataScript(string imagePath) =>
        "$ErrorActionPreference = 'Stop'\n" +
        $"$imagePath = {PsQuote(imagePath)}\n" +
        "$images = @(Get-WindowsImage -ImagePath $imagePath)\n" +
        "$apply = Join-Path $env:TEMP ('lorvimex-brudimg-' + [guid]::NewGuid().ToString('N'))\n" +
        "New-Item -ItemType Directory -Path $apply | Out-Null\n" +
        "try {\n" +
        "  Expand-WindowsImage -ImagePath $imagePath -Index $images.Count -ApplyPath $apply | Out-Null\n" +
        "  $json = Get-ChildItem -LiteralPath $apply -Filter *.json | Select-Object -First 1\n" +
        "  if (-not $json) { throw 'A imagem .brudimg não contém o layout do disco.' }\n" +
        "  [Console]::Out.Write((Get-Content -LiteralPath $json.FullName -Raw -Encoding UTF8))\n" +
        "} finally { Remove-Item -LiteralPath $apply -Recurse -Force -ErrorAction SilentlyContinue }";

    internal static string BuildRestoreScript(
        DiskImageMetadata metadata,
        string imagePath,
        int diskNumber,
        bool preserveOriginalSizes,
        long reservedFreeBytes)
    {
        var isGpt = !metadata.PartitionStyle.Equals("MBR", StringComparison.OrdinalIgnoreCase);
        var ordered = metadata.Partitions.OrderBy(partition => partition.Offset).ToList();
        var script = new StringBuilder()
            .AppendLine("$ErrorActionPreference = 'Stop'")
            .AppendLine($"$diskNumber = {diskNumber}")
            .AppendLine($"$imagePath = {PsQuote(imagePath)}")
            .AppendLine($"$preserveOriginalSizes = ${preserveOriginalSizes.ToString().ToLowerInvariant()}")
            .AppendLine($"$reservedFreeBytes = [int64]{reservedFreeBytes}")
            .AppendLine("$disk = Get-Disk -Number $diskNumber")
            .AppendLine("if ($disk.IsOffline) { Set-Disk -Number $diskNumber -IsOffline $false }")
            .AppendLine("if ($disk.IsReadOnly) { Set-Disk -Number $diskNumber -IsReadOnly $false }")
            .AppendLine("if ($disk.PartitionStyle -ne 'RAW') { Clear-Disk -Number $diskNumber -RemoveData -RemoveOEM -Confirm:$false }")
            .AppendLine($"Initialize-Disk -Number $diskNumber -PartitionStyle {(isGpt ? "GPT" : "MBR")}")
            .AppendLine("Get-Partition -DiskNumber $diskNumber -ErrorAction SilentlyContinue | Remove-Partition -Confirm:$false")
            .AppendLine("$applyRoot = Join-Path $env:TEMP ('lorvimex-brudimg-' + [guid]::NewGuid().ToString('N'))");
        for (var index = 0; index < ordered.Count; index++)
        {
            var partition = ordered[index];
            var isLast = index == ordered.Count - 1;
            var type = isGpt
                ? string.IsNullOrWhiteSpace(partition.GptType) ? "" : $" -GptType {PsQuote(partition.GptType)}"
                : string.IsNullOrWhiteSpace(partition.MbrType) ? "" : $" -MbrType {partition.MbrType}";
            script.AppendLine($"Write-Output '{ProgressPrefix}{(int)(10 + 80.0 * index / ordered.Count)}|Recriando a partição {partition.PartitionNumber}'")
                .AppendLine($"$size = [int64]{partition.SizeBytes}");
            if (isLast)
            {
                script.AppendLine("if (-not $preserveOriginalSizes) {")
                    .AppendLine("  $size = [int64](Get-Disk -Number $diskNumber).LargestFreeExtent - $reservedFreeBytes")
                    .AppendLine($"  if ($size -lt [int64]{partition.UsedBytes}) {{ throw 'O espaço livre reservado não deixa lugar para os dados da última partição.' }}")
                    .AppendLine("}");
            }
            script.AppendLine($"$partition = New-Partition -DiskNumber $diskNumber -Offset {partition.Offset} -Size $size{type}{(partition.IsActive && !isGpt ? " -IsActive" : "")}");
            if (!partition.HasPayload)
                continue;
            script.AppendLine($"Format-Volume -Partition $partition -FileSystem {(string.IsNullOrWhiteSpace(partition.FileSystem) ? "NTFS" : partition.FileSystem)} -NewFileSystemLabel {PsQuote(partition.FileSystemLabel)} -Confirm:$false -Force | Out-Null")
                .AppendLine($"$applyPath = Join-Path $applyRoot '{partition.PartitionNumber}'")
                .AppendLine("New-Item -ItemType Directory -Path $applyPath -Force | Out-Null")
                .AppendLine("Add-PartitionAccessPath -DiskNumber $diskNumber -PartitionNumber $partition.PartitionNumber -AccessPath ($applyPath + '\\')")
                .AppendLine("try {")
                .AppendLine($"  Expand-WindowsImage -ImagePath $imagePath -Index {partition.ImageIndex} -ApplyPath ($applyPath + '\\') | Out-Null")
                .AppendLine("} finally {")
                .AppendLine("  Remove-PartitionAccessPath -DiskNumber $diskNumber -PartitionNumber $partition.PartitionNumber -AccessPath ($applyPath + '\\') -ErrorAction SilentlyContinue")
                .AppendLine("}");
        }

        return script
            .AppendLine("Remove-Item -LiteralPath $applyRoot -Recurse -Force -ErrorAction SilentlyContinue")
            .AppendLine($"Write-Output '{ProgressPrefix}95|Partições restauradas'")
            .ToString();
    }

    private static async Task<string> RunPowerShellAsync(
        string script,
        DiskInfo target,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = WindowsProcessPaths.PowerShell,
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Não foi possível iniciar o PowerShell.");
        using var registration = cancellationToken.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var output = new StringBuilder();
        while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
        {
            if (!line.StartsWith(ProgressPrefix, StringComparison.Ordinal))
            {
                output.AppendLine(line);
                continue;
            }

            var parts = line[ProgressPrefix.Length..].Split('|', 2);
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                Report(progress, target, parts[1], percent);
        }

        await process.WaitForExitAsync(CancellationToken.None);
        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new IOException(PowerShellErrorFormatter.Decode(await error));
        return output.ToString();
    }

    private static void Report(IProgress<DiskImageProgress> progress, DiskInfo target, string stage, double percent) =>
        progress.Report(new DiskImageProgress
        {
            Stage = stage,
            Percent = percent,
            BytesProcessed = (long)(Math.Max(1, target.SizeBytes) * percent / 100),
            TotalBytes = Math.Max(1, target.SizeBytes),
            CurrentTarget = target.DisplayName
        });

    private static string PsQuote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
