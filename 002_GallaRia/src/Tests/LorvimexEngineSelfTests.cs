/*
 * Runs the engine's self-test suite and returns 0 when everything passes or 2 at the first
 * failure. RunAllAsync creates a unique temporary root and points the compact staging environment
 * variable into it. It then runs the named tests in order, each receiving that root, and runs the
 * real-disk labs only when their environment variables are set. In finally it puts the staging
 * variable back and deletes the root. Several tests check generated PowerShell scripts by
 * substring, decode CLIXML errors, round-trip BRDX metadata, and drive GPT identity edits against
 * a synthetic raw image.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    /// <summary>
    /// Tests run one after another, and the first exception skips the rest. The runner then prints
    /// FALHOU with the exception text and returns 2 instead of rethrowing.
    /// </summary>
    public static async Task<int> RunAllAsync(TextWriter output)
    {
        // The "N" Guid format gives 32 hex digits with no hyphens, so each run gets its own
        // directory name that is safe to use in a path.
        var root = Path.Combine(Path.GetTempPath(), $"LorvimexEngineTests_{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        // The saved value is written back in finally. Setting a variable to null removes it, so a
        // variable that was unset before the run ends unset again.
        var previousStagingRoot = Environment.GetEnvironmentVariable("LORVIMEX_COMPACT_STAGING_DIRECTORY");
        // Compact staging files go under the temporary root, so deleting the root in finally also
        // removes them.
        Environment.SetEnvironmentVariable(
            "LORVIMEX_COMPACT_STAGING_DIRECTORY",
            Path.Combine(root, "compact-cache"));
        // Each entry pairs a display name with a delegate that takes the root path. The last two
        // entries wrap methods that also need the output writer, using lambdas that capture it.
        var tests = new (string Name, Func<string, Task> Run)[]
        {
            ("BRDX RAW backup/verify/restore", RawRoundTrip),
            ("BRDX canônica persiste geometria compacta e modos avançados", CanonicalMetadataAndAdvancedLayouts),
            ("validação final aguarda cache RAW transitar para GPT", RestoreLayoutWaitsForStorageCache),
            ("identidade GPT aguarda tabela estável e recusa corrupção persistente em RAW", GptIdentityStableSnapshot),
            ("atributos nativos confirmam online e somente leitura em VHDX descartável", NativeDiskAttributes),
            ("roteamento antigo/novo e restore canônico sem staging ao lado da imagem", ImageGenerationRoutingAndNoStorageStaging),
            ("progresso BRDX no início do restore", RestoreProgressStarts),
            ("preparação segura do destino físico", PhysicalRestorePreparationScript),
            ("finalização WinPE atribui letra somente aos dados em VHDX descartável", RestoredVhdGetsDataDriveLetter),
            ("staging PowerShell captura ajuda CHKDSK sem console ou discos", StagingChkdskHelp),
            ("restore compacto seleciona Windows em imagens Legacy e GPT antigas", CompactRestoreLayoutCompatibility),
            ("backup MBR com recuperação posterior preserva limites e restaura dados", SmartGptCopyAndMbrRecoveryHaveEndToEndIntegrityAsync),
            ("staging VHDX Dynamic usa diretório seguro e cresce pelos dados usados", NativeVhdxStagingDependency),
            ("cache compacto pronto é reutilizado antes de exigir espaço livre", ExistingCompactCachePrecedesSpaceReservation),
            ("preparo GPT compacto não expande NTFS que já cabe no destino", CompactGptPreparationDoesNotExpand),
            ("modos avançados restauram VHDX maior com layout e integridade", RestoreUsesAllLargerVhdx),
            ("benchmark coloca VHD offline online e cria partição NTFS", BenchmarkPreparesBlankOfflineVhd),
            ("seleção do staging prioriza NVMe com fallback determinístico", StagingVolumeSelection),
            ("restore USB usa modo compatível", UsbRestoreUsesCompatibleIo),
            ("restore aceita destino offline sem liberar alvos perigosos", OfflineRestoreTargetValidation),
            ("restore classifica disco USB removido", UsbRestoreRemovalDetection),
            ("restore Smart GPT/UEFI simultâneo em quatro destinos preserva boot", RunMultiRestoreSchedulingTestAsync),
            ("clone GPT/UEFI compacto em quatro destinos menores recria GPT de backup", CompactGptFourTargetClone),
            ("restore Legacy reduz VHDX maior e valida RAW menor", LegacyCompactRestoreVhdLab),
            ("BRDX Zstd e zero-runs", CompressedRoundTrip),
            ("motor não bloqueia o Dispatcher", BackgroundOperationKeepsDispatcherResponsive),
            ("clone RAW direto", RawClone),
            ("pausa e retomada", PauseResume),
            ("corrupção de chunk detectada", CorruptionDetection),
            ("calibração do Bus Scheduler", SchedulerCalibration),
            ("Smart Reader FAT32 e fallback seguro", SmartFat32),
            ("Smart Reader BitLocker usa visão NTFS desbloqueada sem copiar o disco inteiro", SmartBitLockerDetection),
           ("NTFS boot sector, run list e dirty flag", NtfsParserUnits),
            ("Smart Reader NTFS backup/restore e fallback RAW", SmartNtfsRoundTrip),
            ("Linux EXT4 Smart, Btrfs/XFS/Swap RAW e dual boot", LinuxFileSystemsRoundTrip),
            ("Smart Reader NTFS perfis 10/50/90%", path => SmartNtfsOccupancyProfiles(path, output)),
            ("benchmark RAW em arquivo de laboratório", path => RawBenchmark(path, output))
        };

        try
        {
            // The filter is a case-insensitive substring match on test names. For example, "gpt"
            // selects every name containing "GPT". An empty or whitespace value runs the whole
            // list.
            var filter = Environment.GetEnvironmentVariable("LORVIMEX_ENGINE_TEST_FILTER");
            var selectedTests = string.IsNullOrWhiteSpace(filter)
                ? tests
                : tests.Where(test => test.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
            // A filter that matches nothing throws and ends in the catch with exit code 2, rather
            // than reporting success after running zero tests.
            if (selectedTests.Length == 0)
                throw new InvalidOperationException("Nenhum teste corresponde ao filtro solicitado.");
            foreach (var test in selectedTests)
            {
                // The name is written without a newline, so OK or FALHOU lands on the same line as
                // the test that produced it.
                await output.WriteAsync($"[TEST Lorvimex Engine] {test.Name}... ");
                await test.Run(root);
                await output.WriteLineAsync("OK");
            }

            // This lab runs only when the variable holds a non-blank image path, and only after
            // every selected test has passed.
            var realCompactImage = Environment.GetEnvironmentVariable("LORVIMEX_COMPACT_LAB_IMAGE");
            if (!string.IsNullOrWhiteSpace(realCompactImage))
            {
                await output.WriteAsync("[LAB Lorvimex Engine] imagem BRDX real em VHDX e RAW descartáveis... ");
                await RealCompactImageLab(root, realCompactImage);
                await output.WriteLineAsync("OK");
            }

            // The BitLocker lab runs only when the variable parses as an integer disk number. An
            // unset or non-numeric value skips it without an error.
            if (int.TryParse(
                    Environment.GetEnvironmentVariable("LORVIMEX_BITLOCKER_LAB_DISK"),
                    out var bitLockerDiskNumber))
            {
                await output.WriteAsync($"[LAB Lorvimex Engine] análise BitLocker Smart somente leitura no PhysicalDrive{bitLockerDiskNumber}... ");
                await RealUnlockedBitLockerAnalysis(bitLockerDiskNumber, output);
                await output.WriteLineAsync("OK");
            }

            await output.WriteLineAsync("Todos os testes seguros do Lorvimex Engine passaram.");
            return 0;
        }
        catch (Exception ex)
        {
            await output.WriteLineAsync("FALHOU");
            await output.WriteLineAsync(ex.ToString());
            return 2;
        }
        finally
        {
            // Running in finally means the staging variable is restored and the root removed
            // whether the tests pass or throw.
            Environment.SetEnvironmentVariable(
                "LORVIMEX_COMPACT_STAGING_DIRECTORY",
                previousStagingRoot);
            TryDeleteDirectory(root);
        }
    }

    /// <summary>
    /// Analyzes a real BitLocker disk in Smart mode. It refuses the system, boot or application
    /// host disk and analyzes the raw descriptor once. It then maps unlocked partitions and
    /// analyzes again, requires every BitLocker partition to become reliable NTFS, and requires the
    /// planned bytes to stay under half the disk.
    /// </summary>
    private static async Task RealUnlockedBitLockerAnalysis(int diskNumber, TextWriter output)
    {
        // The drive letter comes from the root of the application's base directory. For example,
        // "C:\" gives "C". A root without a colon in its second character, such as a UNC path,
        // gives an empty string.
        var systemRoot = Path.GetPathRoot(AppContext.BaseDirectory) ?? string.Empty;
        var systemLetter = systemRoot.Length >= 2 && systemRoot[1] == ':'
            ? systemRoot[..1]
            : string.Empty;
        // Disk numbers are compared as strings. No match throws the not-found error, and
        // SingleOrDefault also throws if two entries share the number.
        var disk = (await WindowsNativeDiskInventory.ListBasicDisksAsync(systemLetter, CancellationToken.None))
            .SingleOrDefault(candidate => candidate.Number == diskNumber.ToString())
            ?? throw new InvalidOperationException($"PhysicalDrive{diskNumber} não foi encontrado.");
        if (disk.IsSystem || disk.IsBoot || disk.IsAppHostDisk)
            throw new InvalidOperationException(
                "O laboratório BitLocker recusou o disco do sistema/aplicativo.");

        // Sector sizes arrive as text. Values that don't parse fall back to 512 bytes logical and
        // 4096 bytes physical.
        var logical = int.TryParse(disk.LogicalSectorSize, out var parsedLogical)
            ? parsedLogical : 512;
        var physical = int.TryParse(disk.PhysicalSectorSize, out var parsedPhysical)
            ? parsedPhysical : 4096;
        var descriptor = LorvimexDeviceDescriptor.PhysicalDisk(
            diskNumber,
            disk.SizeBytes,
            logical,
            physical,
            disk.Model,
            disk.SerialNumber,
            disk.BusType);

        var engine = NewEngine(Path.GetTempPath());
        var plain = await engine.AnalyzeAsync(
            descriptor,
            LorvimexCopyMode.Smart,
            CancellationToken.None);
        // The encrypted partitions are taken from the first analysis because the mapped analysis
        // is expected to report them as NTFS.
        var encrypted = plain.Partitions
            .Where(partition => partition.FileSystem == LorvimexFileSystemKind.BitLocker)
            .ToArray();
        Assert(encrypted.Length > 0,
            "o disco de laboratório não apresentou uma partição BitLocker física");

        var mapped = await WindowsBitLockerReadMapper.ResolveUnlockedPartitionsAsync(
            descriptor,
            plain,
            message => output.Write(message + " "),
            CancellationToken.None);
        var analyzed = await engine.AnalyzeAsync(
            mapped,
            LorvimexCopyMode.Smart,
            CancellationToken.None);
        foreach (var partition in encrypted)
            LorvimexEngineAdapter.EnsureBitLockerMappingBecameReliableNtfs(
                analyzed,
                partition.Number);
        // For example, a 1 TiB disk passes only if Smart mode plans fewer than 512 GiB.
        Assert(analyzed.BytesToProcess < descriptor.Length / 2,
            "a análise real BitLocker ainda planejou mais da metade do disco");
        // Bytes are divided by 1024 three times in double arithmetic. For example, 536870912000
        // bytes prints as 500.00 GiB.
        await output.WriteAsync(
            $"físico={descriptor.Length / 1024d / 1024 / 1024:0.00} GiB; " +
            $"Smart={analyzed.BytesToProcess / 1024d / 1024 / 1024:0.00} GiB; ");
    }

    /// <summary>
    /// Windows only. The first script runs chkdsk /? with stderr merged into the captured text and
    /// emits compact JSON, throwing if the text lacks CHKDSK. The second call gives a 30-second
    /// sleep a 2-second limit and must end in TimeoutException.
    /// </summary>
    private static async Task StagingChkdskHelp(string root)
    {
        if (!OperatingSystem.IsWindows())
            return;

        var result = await CompactNtfsCloneStager.RunPowerShellAsync(
            """
            $ErrorActionPreference = 'Stop'
            $ProgressPreference = 'SilentlyContinue'
            $chkdsk = Join-Path $env:SystemRoot 'System32\chkdsk.exe'
            $help = (& $chkdsk /? 2>&1 | Out-String)
            if ($help -notmatch 'CHKDSK') { throw 'A ajuda CHKDSK nao foi capturada; nenhum volume foi acessado.' }
            [pscustomobject]@{ CapturedHelp = $true } | ConvertTo-Json -Compress
            """,
            CancellationToken.None);
        // RunPowerShellAsync returns the script's output text, which here must be the JSON object
        // with a CapturedHelp property.
        using var document = System.Text.Json.JsonDocument.Parse(result);
        Assert(document.RootElement.GetProperty("CapturedHelp").GetBoolean(),
            "CHKDSK deve inicializar com stdin valido no processo oculto de staging.");

        // Any exception other than TimeoutException propagates and fails the test. A normal return
        // leaves timedOut false, so the assert below fails.
        var timedOut = false;
        try
        {
            await CompactNtfsCloneStager.RunPowerShellAsync(
                "Start-Sleep -Seconds 30; 'unexpected'",
                CancellationToken.None,
                TimeSpan.FromSeconds(2));
        }
        catch (TimeoutException)
        {
            timedOut = true;
        }

        Assert(timedOut,
            "o processo oculto deve respeitar o limite individual sem acessar discos.");
    }

    /// <summary>
    /// Checks that the new BRDX metadata fields survive serialization and default to false or zero
    /// for old JSON. It also checks that the layout service produces no script for KeepOriginal,
    /// and that the expand, reserve and identity scripts contain the required PowerShell fragments.
    /// Finally it checks that CLIXML error envelopes decode to their first error message.
    /// </summary>
    private static async Task CanonicalMetadataAndAdvancedLayouts(string _)
    {
        // These are 512 GiB of source capacity and a 96 GiB minimum restore size, as stored in the
        // metadata.
        const long logicalBytes = 512L * 1024 * 1024 * 1024;
        const long minimumBytes = 96L * 1024 * 1024 * 1024;
        var metadata = new BrdxMetadata
        {
            SourceName = "NVMe de laboratório",
            SourceModel = "LORVIMEX VHDX",
            SourceSerial = "LAB-512-128",
            OriginalSourceLength = logicalBytes,
            MinimumRestoreSize = minimumBytes,
            CanonicalCompactLayout = true
        };
        var roundTrip = BrdxFormat.DeserializeMetadata(BrdxFormat.SerializeMetadata(metadata));
        Assert(roundTrip.CanonicalCompactLayout,
            "metadata BRDX não preservou a indicação de layout canônico compacto");
        AssertEqual(logicalBytes, roundTrip.OriginalSourceLength,
            "metadata BRDX perdeu a capacidade original do disco");
        AssertEqual(minimumBytes, roundTrip.MinimumRestoreSize,
            "metadata BRDX perdeu o menor destino preparado no backup");
        AssertEqual("LAB-512-128", roundTrip.SourceSerial,
            "compactação não pode perder a identidade do disco de origem");

        // Old-format JSON carries only sourceName and mode. The three newer properties must come
        // back as false and 0.
        var legacy = BrdxFormat.DeserializeMetadata(
            """{"sourceName":"BRDX antiga","mode":1}"""u8);
        Assert(!legacy.CanonicalCompactLayout && legacy.OriginalSourceLength == 0 &&
            legacy.MinimumRestoreSize == 0,
            "novos campos devem continuar opcionais ao abrir imagens BRDX antigas");

        // With KeepOriginal, a minimum size and no reservation, ApplyAsync must return a null
        // script, meaning no resize is attempted.
        var preserveScript = await WindowsRestoreLayoutService.ApplyAsync(
            new DiskInfo { Number = "não-usado", SizeBytes = logicalBytes },
            CloneLayoutMode.KeepOriginal,
            minimumBytes,
            0,
            false,
            new Progress<DiskImageProgress>(_ => { }),
            CancellationToken.None);
        Assert(preserveScript is null,
            "Manter original não pode redimensionar a geometria já preparada no backup");

        // Disk 9, full 512 GiB target, no reservation and false as the last argument. The asserts
        // require resizing to SizeMax within a 30-second deadline and a size tolerance, and
        // removal of the trailing partition. They also require the free-space Max to use an
        // explicit [int64]0, and the variant with an untyped 0 is rejected.
        var expandScript = WindowsRestoreLayoutService.BuildApplyScript(
            9,
            logicalBytes,
            0,
            false);
        Assert(expandScript.Contains("$desired = [int64]$supported.SizeMax", StringComparison.Ordinal) &&
            expandScript.Contains("Resize-Partition -DiskNumber $diskNumber -PartitionNumber $partitionNumber", StringComparison.Ordinal) &&
            expandScript.Contains("$resizeDeadline = [DateTime]::UtcNow.AddSeconds(30)", StringComparison.Ordinal) &&
            expandScript.Contains("[int64]$updated.Size -ge ($desired - $tolerance)", StringComparison.Ordinal) &&
            expandScript.Contains("Remove-Partition", StringComparison.Ordinal) &&
            expandScript.Contains("[math]::Max([int64]0, ([int64]$disk.Size - $highestEnd))", StringComparison.Ordinal) &&
            !expandScript.Contains("[math]::Max(0, [int64]$disk.Size - $highestEnd)", StringComparison.Ordinal),
            "Usar todo o destino deve remover apenas a recuperação posterior e expandir o NTFS");

        var reservedScript = WindowsRestoreLayoutService.BuildApplyScript(
            10,
            128L * 1024 * 1024 * 1024,
            16L * 1024 * 1024 * 1024,
            true);
        // 16 GiB is 16 × 1073741824 = 17179869184 bytes, and that number must appear literally in
        // the script. With true as the last argument, the script must also take the disk offline.
        Assert(reservedScript.Contains("$reservedBytes = [int64]17179869184", StringComparison.Ordinal) &&
            reservedScript.Contains("$desired - $reservedBytes", StringComparison.Ordinal) &&
            reservedScript.Contains("Set-Disk -Number $diskNumber -IsOffline $true", StringComparison.Ordinal),
            "Reservar espaço deve descontar a reserva e respeitar a política offline");

        var identityScript = WindowsRestoreLayoutService.BuildIdentityInspectionScript(
            11,
            512L * 1024 * 1024 * 1024);
        // The retry loop with its 30-second deadline, disk refresh and storage-cache refresh must
        // appear in the script text before the RAW error message.
        Assert(identityScript.Contains("[DateTime]::UtcNow.AddSeconds(30)", StringComparison.Ordinal) &&
            identityScript.Contains("Update-Disk -Number $disk.Number", StringComparison.Ordinal) &&
            identityScript.Contains("Update-HostStorageCache", StringComparison.Ordinal) &&
            identityScript.IndexOf("do {", StringComparison.Ordinal) <
            identityScript.IndexOf("Layout restaurado não reconhecido", StringComparison.Ordinal),
            "a validação final deve aguardar a reenumeração GPT/MBR antes de classificar o destino como RAW");

        // The decoder must drop the CLIXML header and objects, turn the _x000D__x000A_ escapes
        // back into line breaks and trim them. It returns only the first Error string, without the
        // following "At line" location.
        AssertEqual(
            "Layout restaurado não reconhecido: RAW",
            PowerShellErrorFormatter.Decode(
                "#< CLIXML\r\n<Objs Version=\"1.1.0.1\"><Obj S=\"progress\" />" +
                "<S S=\"Error\">Layout restaurado não reconhecido: RAW_x000D__x000A_</S>" +
                "<S S=\"Error\">At line:8 char:3_x000D__x000A_+ throw</S></Objs>"),
            "a interface não pode exibir o envelope CLIXML interno do PowerShell");
        // Same envelope, but preceded by a plain progress line, which must also be discarded.
        AssertEqual(
            "Layout restaurado não reconhecido: RAW",
            PowerShellErrorFormatter.Decode(
                "Preparacao RAW: validando identidade.\r\n#< CLIXML\r\n" +
                "<Objs Version=\"1.1.0.1\"><Obj S=\"progress\" />" +
                "<S S=\"Error\">Layout restaurado não reconhecido: RAW_x000D__x000A_</S>" +
                "<S S=\"Error\">At line:8 char:3_x000D__x000A_+ throw</S></Objs>"),
            "o diagnóstico antes do CLIXML não pode vazar o XML na interface");
    }

    /// <summary>
    /// Works on a 64 MiB synthetic GPT image. A temporary identity edit must wait while the primary
    /// header is inconsistent and complete once the valid table is written back. Restoring the
    /// identity must return the exact original bytes. Corruption in both the primary and the backup
    /// copy must be refused, and the file must be left unchanged.
    /// </summary>
    private static async Task GptIdentityStableSnapshot(string root)
    {
        var path = NewPath(root, "gpt-identity-stability.raw");
        var original = BuildSyntheticGptUefiNtfsDisk(64 * 1024 * 1024).Bytes;
        var transient = original.ToArray();
        // Offset 600 is byte 88 of the GPT header at LBA 1, the partition-entry array CRC32 field.
        // Flipping it makes the primary header disagree with its entries.
        transient[600] ^= 1;
        await File.WriteAllBytesAsync(path, transient, CancellationToken.None);
        var descriptor = LorvimexDeviceDescriptor.File(path);
        var pending = GptIdentityEditor.ApplyTemporaryIdentityAsync(
            descriptor,
            CancellationToken.None);

        // After 100 ms the call must still be pending, which shows it keeps rereading rather than
        // failing or editing at once. This check depends on timing.
        await Task.Delay(100);
        Assert(!pending.IsCompleted,
            "GPT inconsistente não deve ser aceita ou alterada antes de estabilizar");
        await File.WriteAllBytesAsync(path, original, CancellationToken.None);
        var snapshot = await pending;
        // Byte 568 is LBA 1 (512) plus 56, the disk GUID field of the GPT header.
        var originalGuid = new Guid(original.AsSpan(568, 16));
        AssertEqual(originalGuid, snapshot.DiskGuid,
            "a identidade preservada deve vir da GPT válida");
        var temporary = await File.ReadAllBytesAsync(path, CancellationToken.None);
        Assert(!temporary.AsSpan(568, 16).SequenceEqual(original.AsSpan(568, 16)),
            "GPT válida deve receber identidade temporária distinta");
        await GptIdentityEditor.RestoreIdentityAsync(descriptor, snapshot, CancellationToken.None);
        var restored = await File.ReadAllBytesAsync(path, CancellationToken.None);
        Assert(original.AsSpan().SequenceEqual(restored),
            "o ciclo de identidade deve preservar integralmente o RAW original");

        var corrupted = original.ToArray();
        // The backup header is the last 512-byte sector, and its field at offset 72 holds the LBA
        // of the backup entry array. Multiplying by 512 gives the byte offset, and the checked
        // cast throws if it exceeds the int range.
        var backupEntriesOffset = checked((int)
            BinaryPrimitives.ReadUInt64LittleEndian(
                original.AsSpan(original.Length - 512 + 72)) * 512);
        // Offset 1024 + 16 falls inside the first partition entry at LBA 2, in its unique GUID, so
        // the stored array CRC no longer matches.
        corrupted[1024 + 16] ^= 1; // primary partition-array CRC
        corrupted[backupEntriesOffset + 16] ^= 1; // backup copy remains invalid
        await File.WriteAllBytesAsync(path, corrupted, CancellationToken.None);
        await AssertThrowsAsync<InvalidOperationException>(
            () => GptIdentityEditor.ApplyTemporaryIdentityAsync(
                descriptor,
                CancellationToken.None),
            "corrupção persistente deve continuar recusada após as releituras");
        // A byte-for-byte comparison proves the refusal wrote nothing back to either GPT copy.
        var afterFailure = await File.ReadAllBytesAsync(path, CancellationToken.None);
        Assert(corrupted.AsSpan().SequenceEqual(afterFailure),
            "recusar CRC inválido não pode reparar ou escrever silenciosamente na GPT");
    }

    /// <summary>
    /// Windows only. Stub PowerShell functions placed before the real inspection script shadow the
    /// storage cmdlets. The stub Get-Disk reports RAW on its first call and GPT afterwards, so the
    /// script passes only if it refreshes and polls again instead of failing on the first RAW
    /// reading. 549755813888 is 512 GiB.
    /// </summary>
    private static async Task RestoreLayoutWaitsForStorageCache(string _)
    {
        if (!OperatingSystem.IsWindows())
            return;

        // The $$ raw string treats single braces as literal text, which keeps the PowerShell
        // hashtable and function bodies unescaped.
        var script = $$"""
$script:getDiskCalls = 0
function Get-Disk {
  [CmdletBinding()] param([int]$Number)
  $script:getDiskCalls++
  [pscustomobject]@{
    Number = $Number
    PartitionStyle = if ($script:getDiskCalls -eq 1) { 'RAW' } else { 'GPT' }
    IsBoot = $false
    IsSystem = $false
    IsOffline = $true
    Size = [int64]549755813888
    Signature = [uint32]0
  }
}
function Update-Disk { [CmdletBinding()] param([int]$Number) }
function Update-HostStorageCache { [CmdletBinding()] param() }
"""
            + Environment.NewLine
            + WindowsRestoreLayoutService.BuildIdentityInspectionScript(
                11, 549755813888);
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        // This avoids quoting the multi-line script on the command line.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = WindowsProcessPaths.PowerShell,
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                            Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        process.Start();
        // Both streams are read before waiting for exit, so a full stdout or stderr pipe cannot
        // block the child process.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var output = await outputTask;
        var error = await errorTask;
        AssertEqual(0, process.ExitCode,
            "script simulado RAW→GPT falhou: " + PowerShellErrorFormatter.Decode(error));
        // The JSON must report GPT, and the stub's zero Signature must appear as null once the
        // disk is GPT.
        Assert(output.Contains("\"PartitionStyle\":\"GPT\"", StringComparison.Ordinal) &&
            output.Contains("\"Signature\":null", StringComparison.Ordinal),
            "a validação final não aceitou o GPT depois de atualizar o cache Storage");
    }
}
