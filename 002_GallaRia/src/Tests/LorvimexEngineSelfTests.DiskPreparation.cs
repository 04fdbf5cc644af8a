/*
 * Self-tests for preparing, restoring into and finishing Windows disks, run against disposable
 * VHDX files from CompactNtfsCloneStager. One test checks only the text and timeouts produced by
 * WindowsPhysicalDiskPreparer and WindowsRestoreLayoutService, so it runs on any OS; the others
 * return at once off Windows. Those set disk state through RunOwnedVhdPowerShellAsync, call the
 * code under test, then read the outcome back as script JSON or through a further PowerShell
 * check. Stagers are disposed with await using, and the cache tests depend on that disposal to
 * delete or keep the VHDX.
 */
using System.Runtime.Versioning;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    /// <summary>
    /// Every check here is a substring or index test on generated text, plus fixed timeout values
    /// and one expected refusal.
    /// </summary>
    private static async Task PhysicalRestorePreparationScript(string _)
    {
        // Valida o caminho crítico em sistemas não-Windows: o lab nunca toca um HD real, porém congela
        // o comando exato que o Windows host usará para limpar um destino USB somente depois da confirmação.
        var descriptor = LorvimexDeviceDescriptor.PhysicalDisk(
            2,
            274877906944L,
            512,
            4096,
            "Blueendless",
            "AAAABBBB003C",
            "USB:test-dock",
            false,
            false) with
        {
            PnpDeviceId = @"SCSI\DISK&VEN_LORVIMEX&PROD_NVME\LAB-PORT-002"
        };
        AssertEqual(2, WindowsPhysicalDiskPreparer.GetPhysicalDiskNumber(descriptor),
            "número do disco físico não foi extraído corretamente");
        var script = WindowsPhysicalDiskPreparer.BuildPrepareScript(2, descriptor.PnpDeviceId, descriptor.Length);
        Assert(script.Contains("Remove-PartitionAccessPath", StringComparison.Ordinal),
            "script de preparação não remove letras de unidade");
        Assert(script.Contains("diskpart.exe", StringComparison.OrdinalIgnoreCase) &&
               script.Contains("remove letter=", StringComparison.OrdinalIgnoreCase),
            "script de preparação não possui fallback DiskPart para o CIM limitado do WinPE");
        Assert(script.Contains("Set-Disk -Number $diskNumber -IsOffline $true", StringComparison.Ordinal),
            "script de preparação não coloca o destino offline");
        // The first online command must come before Clear-Disk and the last offline command after
        // it. Because IndexOf and LastIndexOf pick those ends, extra online or offline lines
        // elsewhere do not break the test.
        var onlineBeforeCleanIndex = script.IndexOf("Set-Disk -Number $diskNumber -IsOffline $false",
            StringComparison.Ordinal);
        var cleanIndex = script.IndexOf("Clear-Disk -Number $diskNumber", StringComparison.Ordinal);
        var offlineAfterCleanIndex = script.LastIndexOf("Set-Disk -Number $diskNumber -IsOffline $true",
            StringComparison.Ordinal);
        Assert(onlineBeforeCleanIndex >= 0 && cleanIndex > onlineBeforeCleanIndex &&
               offlineAfterCleanIndex > cleanIndex,
            "destino offline deve ficar online, receber Clean e só então voltar a offline para escrita RAW");
        Assert(script.Contains("attributes disk clear readonly noerr", StringComparison.OrdinalIgnoreCase) &&
               script.Contains("\"clean\"", StringComparison.OrdinalIgnoreCase),
            "preparação deve ter fallback DiskPart para remover BitLocker/layout no WinPE");
        Assert(script.Contains("$disk.IsBoot -or $disk.IsSystem", StringComparison.Ordinal),
            "script de preparação não recusa disco de boot/sistema");
        Assert(script.Contains("WasOffline", StringComparison.Ordinal),
            "script de preparação não preserva o estado offline original");
        Assert(script.Contains("Resolve-LorvimexDisk", StringComparison.Ordinal) &&
               script.Contains("PNPDeviceID -ieq $expectedPnp", StringComparison.Ordinal) &&
               script.Contains("$expectedSize", StringComparison.Ordinal),
            "preparação deve reencontrar e validar o mesmo destino pela identidade física");
        Assert(!script.Contains("if ($wasOffline) {", StringComparison.Ordinal) &&
               !script.Contains("Start-Sleep -Seconds 1", StringComparison.Ordinal),
            "preparação não pode depender de pulso temporizado baseado apenas no estado anterior");
        // Inside a PowerShell double-quoted string, $diskNumber followed by a colon is read as a
        // scope- or drive-qualified variable name, so the braces keep the variable and the colon
        // apart.
        Assert(script.Contains("${diskNumber}:", StringComparison.Ordinal),
            "script de preparação deve delimitar variável antes de ':' em mensagem de erro");
        Assert(!script.Contains("$diskNumber:", StringComparison.Ordinal),
            "script de preparação possui variável seguida de ':' sem delimitação");
        // Preparation and completion take two minutes on installed Windows and five in Windows PE;
        // layout takes three and five.
        AssertEqual(TimeSpan.FromMinutes(2), WindowsPhysicalDiskPreparer.GetPrepareTimeout(false),
            "preparação no Windows instalado mudou o limite de tempo esperado");
        AssertEqual(TimeSpan.FromMinutes(5), WindowsPhysicalDiskPreparer.GetPrepareTimeout(true),
            "preparação no WinPE deve tolerar a inicialização lenta do Storage/CIM");
        AssertEqual(TimeSpan.FromMinutes(3), WindowsRestoreLayoutService.GetLayoutTimeout(false),
            "redimensionamento no Windows instalado mudou o limite de tempo esperado");
        AssertEqual(TimeSpan.FromMinutes(5), WindowsRestoreLayoutService.GetLayoutTimeout(true),
            "redimensionamento no WinPE deve tolerar a inicialização lenta do Storage/CIM");
        var completeScriptOnline = WindowsPhysicalDiskPreparer.BuildCompleteScript(
            2,
            descriptor.PnpDeviceId,
            descriptor.Length,
            false);
        Assert(completeScriptOnline.Contains("Set-Disk -Number $diskNumber -IsOffline $false",
                   StringComparison.Ordinal),
            "script de conclusão não recoloca o destino online após sucesso");
        Assert(completeScriptOnline.Contains("PNPDeviceID -ieq $expectedPnp", StringComparison.Ordinal),
            "conclusão deve reencontrar o destino mesmo após mudança de número");
        // These three calls fix ShouldBringOnlineAfterSuccess: both preparations return true when
        // the last argument is false, and the first returns false when it is true.
        var originalOfflinePreparation = new WindowsPhysicalDiskPreparation(2, false, "", 0);
        Assert(WindowsPhysicalDiskPreparer.ShouldBringOnlineAfterSuccess(originalOfflinePreparation, false),
            "destino único que estava online deve poder voltar ao estado original");
        Assert(!WindowsPhysicalDiskPreparer.ShouldBringOnlineAfterSuccess(originalOfflinePreparation, true),
            "destino de lote GPT/UEFI não pode ficar online no hospedeiro após o restore");
        Assert(WindowsPhysicalDiskPreparer.ShouldBringOnlineAfterSuccess(
                   new WindowsPhysicalDiskPreparation(2, true, "", 0),
                   false),
            "destino único que chegou offline deve terminar online após restauração bem-sucedida");
        AssertEqual(TimeSpan.FromMinutes(2), WindowsPhysicalDiskPreparer.GetCompleteTimeout(false),
            "conclusão no Windows instalado mudou o limite de tempo esperado");
        AssertEqual(TimeSpan.FromMinutes(5), WindowsPhysicalDiskPreparer.GetCompleteTimeout(true),
            "conclusão no WinPE deve tolerar a inicialização lenta do Storage/CIM");
        // A descriptor marked IsSystem must make PrepareForRawWriteAsync throw
        // InvalidOperationException.
        await AssertThrowsAsync<InvalidOperationException>(() => WindowsPhysicalDiskPreparer
                .PrepareForRawWriteAsync(descriptor with { IsSystem = true }),
            "descritor do disco do sistema/aplicativo deve ser recusado antes de executar Clean");
    }
    /// <summary>
    /// Backs up a sparse synthetic NTFS source in Smart mode, then stages it into a native VHDX
    /// twice. The plain staging is checked for dynamic size and for removal on dispose. The keyed
    /// staging is checked for keeping its file, being reused, and losing both file and marker after
    /// invalidation. Each phase sets LORVIMEX_COMPACT_STAGING_DIRECTORY and restores it in finally.
    /// </summary>
    private static async Task NativeVhdxStagingDependency(string root)
    {
        // Teste real em Windows: cria uma origem NTFS pequena dentro de uma imagem esparsa de 256 MiB.
        // O backup Smart salva somente ~1 MiB útil, mas um VHDX Fixed de 256 MiB intermediária
        // enche o espaço livre do temporário. A preparação nativa, em contrapartida, usa Dynamic VHDX e
        // abandona a imagem ao final. Isso reproduz a falha operacional sem depender de USB/HD físico.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The source is 256 MiB but holds 1 MiB of payload, so both the backup and the later
        // restore must stay under 4 MiB processed.
        const long logicalLength = 256L * 1024 * 1024;
        const int payloadLength = 1024 * 1024;
        var source = NewPath(root, "sparse-staging-source.img");
        var image = NewPath(root, "sparse-staging-smart.brdx");
        await File.WriteAllBytesAsync(
            source,
            BuildSyntheticNtfsDisk(256 * 1024 * 1024, payloadLength, false));
        var backup = await NewEngine(root).StartBackup(
                LorvimexDeviceDescriptor.File(source),
                image,
                BackupOptions(true) with
                {
                    Mode = LorvimexCopyMode.Smart,
                    CoalescingThresholdBytes = 0,
                    VerifyAfterCompletion = true
                })
            .Completion;

        // O ponto crítico do teste é uma origem pouco usada (~1 MiB de payload numa origem de 256 MiB).
        // Esse limite deixa claro que a dependência não copia mais espaço livre já descartado do disco.
        Assert(
            backup.BytesProcessed < 4 * 1024 * 1024,
            "imagem sintética pouco usada processou espaço livre demais");
        // The previous value is saved so finally can put it back, including null when it was
        // unset.
        var configuredRoot = Path.Combine(root, "configured-staging");
        var previousRoot = Environment.GetEnvironmentVariable("LORVIMEX_COMPACT_STAGING_DIRECTORY");
        Environment.SetEnvironmentVariable("LORVIMEX_COMPACT_STAGING_DIRECTORY", configuredRoot);
        string path;
        CompactNtfsCloneStager staging;
        string? cachePath;
        try
        {
            // Sized from the logical length and from the bytes the backup actually processed.
            staging = await CompactNtfsCloneStager.CreateAsync(logicalLength, backup.BytesProcessed);
            await using (staging)
            {
                path = staging.Path;
                Assert(File.Exists(path), "VHDX temporário não foi criado pelo Windows nativo");
                Assert(
                    string.Equals(
                        Path.GetDirectoryName(path),
                        configuredRoot,
                        StringComparison.OrdinalIgnoreCase),
                    "diretório configurado do staging não foi respeitado");
                Assert(
                    staging.Descriptor.IsPhysical && staging.Descriptor.Length >= logicalLength,
                    "VHDX temporário não retornou um descritor de disco válido");
                // An empty dynamic VHDX with 256 MiB logical size must take less than half that on
                // disk.
                Assert(
                    new FileInfo(path).Length < 128 * 1024 * 1024,
                    "VHDX Dynamic vazio foi materializado próximo do tamanho lógico");
                var result = await NewEngine(root).StartRestore(
                        image,
                        staging.Descriptor,
                        RestoreOptions() with
                        {
                            // O staging VHDX é físico e local. Usa o escritor Auto, não o caminho
                            // Direct/USB-bus, para medir apenas a alocação Smart.
                            SkipZeroRunsOnRestore = true,
                            VerifyAfterCompletion = true,
                            UseDirectIo = false,
                            UseUsbBusScheduler = false,
                            AllowPhysicalTargetWrite = true,
                            PhysicalTargetConfirmation = staging.Descriptor.Id,
                            KeepPhysicalTargetOfflineAfterSuccess = false
                        })
                    .Completion;
                AssertEqual(
                    LorvimexOperationState.Completed,
                    result.State,
                    "restore Smart no staging Dynamic não concluiu");
                Assert(
                    result.Verified,
                    "restore Smart no staging Dynamic não verificou os dados usados");
                Assert(
                    result.BytesProcessed < 4 * 1024 * 1024,
                    "restore no staging escreveu clusters livres da imagem Smart");
                // Um Fixed de 256 MiB ocuparia praticamente todo o tamanho lógico no arquivo.
                // A Dynamic válida na mesma verificação tem menos de 128 MiB.
                Assert(
                    new FileInfo(path).Length < 128 * 1024 * 1024,
                    "VHDX Dynamic cresceu proporcionalmente ao tamanho lógico, não aos dados usados");
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("LORVIMEX_COMPACT_STAGING_DIRECTORY", previousRoot);
        }

        // Disposal at the end of the await using block must have detached and deleted the file;
        // path is read after the stager is gone.
        Assert(
            !File.Exists(path),
            "VHDX temporário não foi desmontado e removido ao concluir o teste");

        // A segunda fase testa o contrato completo do cache: usa o diretório configurado,
        // grava o marcador "pronto" e valida o reaproveitamento do VHDX na próxima criação.
        Environment.SetEnvironmentVariable("LORVIMEX_COMPACT_STAGING_DIRECTORY", configuredRoot);
        try
        {
            staging = await CompactNtfsCloneStager.CreateAsync(
                logicalLength,
                backup.BytesProcessed,
                cacheKey: "0123456789abcdef0123456789abcdef");
            // On failure the stager is disposed before the rethrow. On success it is disposed
            // below and timed, so the ready offline cache is detached exactly once.
            try
            {
                Assert(
                    !staging.IsCacheHit,
                    "primeira criação não pode ser classificada como cache hit");
                cachePath = staging.Path;
                await staging.SetOfflineForCloneAsync();
                staging.MarkCacheReady();
            }
            catch
            {
                await staging.DisposeAsync();
                throw;
            }
            // A desmontagem nativa do cache offline deve concluir rapidamente.
            var detachWatch = Stopwatch.StartNew();
            await staging.DisposeAsync();
            detachWatch.Stop();
            Assert(
                detachWatch.Elapsed < TimeSpan.FromSeconds(15),
                $"desmontagem nativa do cache offline demorou {detachWatch.Elapsed.TotalSeconds:0.0}s");
            // Marked ready, the cache file must survive dispose, which the second CreateAsync with
            // the same key needs for a hit.
            Assert(
                File.Exists(cachePath),
                "cache VHDX pronto foi removido no primeiro dispose");

            var cached = await CompactNtfsCloneStager.CreateAsync(
                logicalLength,
                backup.BytesProcessed,
                cacheKey: "0123456789abcdef0123456789abcdef");
            await using (cached)
            {
                Assert(
                    cached.IsCacheHit,
                    "VHDX compacto pronto não foi reutilizado");
                AssertEqual(
                    cachePath,
                    cached.Path,
                    "cache hit anexou outro arquivo");
                // InvalidateCache runs before the block's dispose, and the asserts below expect
                // disposal to have deleted both the VHDX and its .ready marker.
                cached.InvalidateCache();
            }

            Assert(
                !File.Exists(cachePath),
                "cache invalidado não foi removido");
            Assert(
                !File.Exists(cachePath + ".ready"),
                "marcador do cache invalidado não foi removido");
        }
        finally
        {
            Environment.SetEnvironmentVariable("LORVIMEX_COMPACT_STAGING_DIRECTORY", previousRoot);
        }
    }
    /// <summary>
    /// Writes read-only and offline attributes on a staging VHD through PowerShell and checks that
    /// WindowsNativeDiskInventory reports them as confirmed, not pending, in both states.
    /// </summary>
    private static async Task NativeDiskAttributes(string root)
    {
        // Exercita a correção real em um disco temporário na mesma camada usada pela UI. Falhar nos
        // checkbox para uma pendência em consulta WMI incompleta é um bloqueio falso-positivo; confirmar
        // o atributo nativo do Virtual Disk deve habilitar a ação sem nenhum disco físico da máquina.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        await using var staging = await CompactNtfsCloneStager.CreateAsync(
            256L * 1024 * 1024,
            32L * 1024 * 1024);
        // Clears read-only, then brings the disk online; the listing must then report neither flag
        // and no pending assessment.
        await RunOwnedVhdPowerShellAsync(
            staging,
            """
            Set-Disk -Number $disk.Number -IsReadOnly $false -ErrorAction Stop
            Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop
            'OK'
            """);
        // Single matches the disk by its number string and throws if the listing shows it zero
        // times or more than once.
        var writable = (await WindowsNativeDiskInventory.ListBasicDisksAsync(""))
            .Single(disk => disk.Number == staging.DiskNumber.ToString());
        Assert(
            !writable.IsSafetyAssessmentPending && !writable.IsReadOnly && !writable.IsOffline,
            "consulta nativa deve confirmar os atributos do VHD sem depender do enriquecimento WMI");

        // Second state: offline and read-only both set; the listing must report both as true and
        // still not pending.
        await RunOwnedVhdPowerShellAsync(
            staging,
            """
            Set-Disk -Number $disk.Number -IsOffline $true -ErrorAction Stop
            Set-Disk -Number $disk.Number -IsReadOnly $true -ErrorAction Stop
            'OK'
            """);
        var protectedDisk = (await WindowsNativeDiskInventory.ListBasicDisksAsync(""))
            .Single(disk => disk.Number == staging.DiskNumber.ToString());
        Assert(
            !protectedDisk.IsSafetyAssessmentPending && protectedDisk.IsReadOnly && protectedDisk.IsOffline,
            "consulta nativa deve preservar os atributos offline e somente leitura confirmados no VHD");
    }
    /// <summary>
    /// Builds an offline GPT VHD whose NTFS data partition has lost its letter and runs the
    /// completion script twice. Only the data partition may get a letter, and that letter must stay
    /// the same on the second run.
    /// </summary>
    private static async Task RestoredVhdGetsDataDriveLetter(string root)
    {
        // Reproduz a condição exata do diagnóstico real: a imagem acabou de ser aplicada por bloco bruto,
        // então a letra NTFS original pode ter saído do nível de preservação. A etapa final do provider
        // deve ler o layout real e montar apenas o volume de dados pelo mesmo caminho Virtual Disk.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        await using var staging = await CompactNtfsCloneStager.CreateAsync(
            2L * 1024 * 1024 * 1024,
            64L * 1024 * 1024);
        // The data letter is removed and the disk taken offline, so the completion script starts
        // with the data partition unlettered and the disk offline.
        await RunOwnedVhdPowerShellAsync(
            staging,
            """
            Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop
            $disk | Initialize-Disk -PartitionStyle GPT -ErrorAction Stop
            $efi = New-Partition -DiskNumber $disk.Number -Size 128MB -GptType '{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}'
            $efi | Format-Volume -FileSystem FAT32 -Confirm:$false | Out-Null
            New-Partition -DiskNumber $disk.Number -Size 16MB -GptType '{e3c9e316-0b5c-4db8-817d-f92df00215ae}' | Out-Null
            $data = New-Partition -DiskNumber $disk.Number -UseMaximumSize -AssignDriveLetter
            $data | Format-Volume -FileSystem NTFS -NewFileSystemLabel BRUDLETTERS -Confirm:$false | Out-Null
            Remove-PartitionAccessPath -DiskNumber $disk.Number -PartitionNumber $data.PartitionNumber -AccessPath ($data.DriveLetter + ':\')
            Set-Disk -Number $disk.Number -IsOffline $true -ErrorAction Stop
            'OK'
            """);
        // Built with an empty PnP id and the VHD's size; its JSON must report Online and exactly
        // one drive letter, or Single throws.
        var script = WindowsPhysicalDiskPreparer.BuildCompleteScript(
            staging.DiskNumber,
            "",
            2L * 1024 * 1024 * 1024,
            true);
        using var result = JsonDocument.Parse(await RunOwnedVhdPowerShellAsync(staging, script));
        Assert(
            result.RootElement.GetProperty("Online").GetBoolean(),
            "VHDX restaurado deve terminar online");
        var letter = result.RootElement
            .GetProperty("DriveLetters")
            .EnumerateArray()
            .Single()
            .GetString();
        Assert(
            Directory.Exists(letter),
            "Partição de dados deve ficar acessível pela letra atribuída");
        // A mesma operação repetida em imagem removível pode chegar depois do lazy mount do serviço,
        // quando o Explorer já assumiu a letra. O comportamento correto é reconhecer a letra existente,
        // não jogar um faux erro no qual todo o restore seria reportado como falho apesar do volume OK.
        using var repeated = JsonDocument.Parse(await RunOwnedVhdPowerShellAsync(staging, script));
        // The second run of the same script must report the same single letter, so a letter
        // already assigned is recognized, not changed or treated as an error.
        AssertEqual(letter, repeated.RootElement.GetProperty("DriveLetters").EnumerateArray().Single().GetString(),
            "Letra existente não pode ser trocada");
        // Counts by GPT type: exactly one data partition with a letter, at least two others, and
        // none of those others lettered.
        var isolated = await RunOwnedVhdPowerShellAsync(
            staging,
            """
            $parts = @(Get-Partition -DiskNumber $disk.Number)
            $data = @($parts | Where-Object { ([string]$_.GptType).Trim('{}') -ieq 'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7' })
            $reserved = @($parts | Where-Object { ([string]$_.GptType).Trim('{}') -ine 'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7' })
            if ($data.Count -ne 1 -or -not $data[0].DriveLetter -or $reserved.Count -lt 2 -or @($reserved | Where-Object DriveLetter).Count -ne 0) { throw ('EFI/MSR receberam letra ou os dados não montaram: ' + ($parts | Select-Object PartitionNumber,GptType,DriveLetter | ConvertTo-Json -Compress)) }
            'OK'
            """);
        AssertEqual("OK", isolated, "Somente a partição NTFS deve receber uma letra");
    }
    /// <summary>
    /// Prepares a staging VHD through the PnP-identity path and finishes it. It then hands the
    /// disk, offline and empty, to the benchmark's volume preparation and checks that it ends
    /// online with exactly one NTFS volume.
    /// </summary>
    private static async Task BenchmarkPreparesBlankOfflineVhd(string root)
    {
        // Valida a preparação do benchmark num VHD descartável vazio e offline: o destino precisa
        // voltar online, receber uma partição NTFS e ter o volume montado.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        await using var staging = await CompactNtfsCloneStager.CreateAsync(
            2L * 1024 * 1024 * 1024,
            64L * 1024 * 1024);
        // The PnP id is read from the Win32_DiskDrive row whose Index equals the staging disk
        // number, after bringing the disk online; Trim drops surrounding whitespace from the
        // script output.
        var physicalVhd = staging.Descriptor with
        {
            PnpDeviceId = (await RunOwnedVhdPowerShellAsync(
                    staging,
                    """
                    Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop
                    $drive = Get-CimInstance Win32_DiskDrive -ErrorAction Stop |
                      Where-Object { [int]$_.Index -eq [int]$disk.Number } |
                      Select-Object -First 1
                    if (-not $drive) { throw 'PNP do VHDX de laboratório não encontrado.' }
                    [string]$drive.PNPDeviceID
                    """))
                .Trim()
        };
        var preparation = await WindowsPhysicalDiskPreparer.PrepareForRawWriteAsync(physicalVhd);
        // WasOffline must be false because the script above left the disk online, and the number
        // must still be the staging disk's.
        Assert(
            !preparation.WasOffline && preparation.DiskNumber == staging.DiskNumber,
            "preparação não preservou a identidade do VHDX validado");
        // Called with false as the last argument; the following script requires the disk, found
        // again by PnP identity, to be online afterward.
        await WindowsPhysicalDiskPreparer.CompleteSuccessfulRawWriteAsync(
            preparation,
            physicalVhd,
            false);
        var restoredOnline = await RunOwnedVhdPowerShellAsync(
            staging,
            "if ((Get-Disk -Number $disk.Number -ErrorAction Stop).IsOffline) { throw 'VHDX permaneceu offline.' }; 'OK'");
        AssertEqual(
            "OK",
            restoredOnline,
            "finalização por identidade PnP não recolocou o VHDX online");
        // Taken offline again so PrepareWritableVolumeAsync has to bring it online itself, which
        // WasBroughtOnline records.
        await RunOwnedVhdPowerShellAsync(staging, "Set-Disk -Number $disk.Number -IsOffline $true -ErrorAction Stop; 'OK'");
        var disk = new DiskInfo
        {
            Number = staging.DiskNumber.ToString(),
            Model = "VHDX descartável do benchmark",
            BusType = "VHD",
            SizeBytes = staging.Descriptor.Length,
            SizeLabel = "2 GB",
            IsOffline = true
        };
        var prepared = await DiskPerformanceTestService.PrepareWritableVolumeAsync(disk);
        Assert(prepared.WasBroughtOnline, "benchmark não registrou que colocou o VHD online");
        Assert(prepared.CreatedPartition, "benchmark não criou partição no VHD vazio");
        Assert(Directory.Exists(prepared.VolumeRoot), "volume NTFS do benchmark não foi montado");
        // Exactly one volume with a file system may exist, and it must be NTFS.
        var validation = await RunOwnedVhdPowerShellAsync(
            staging,
            """
            $updated = Get-Disk -Number $disk.Number -ErrorAction Stop
            $parts = @(Get-Partition -DiskNumber $disk.Number -ErrorAction Stop)
            $volumes = @($parts | Get-Volume -ErrorAction SilentlyContinue | Where-Object FileSystem)
            if ($updated.IsOffline) { throw 'O VHD continuou offline.' }
            if ($volumes.Count -ne 1) { throw "Quantidade de volumes formatados inesperada: $($volumes.Count)" }
            if ([string]$volumes[0].FileSystem -ne 'NTFS') { throw "Filesystem inesperado: $($volumes[0].FileSystem)" }
            'OK'
            """);
        AssertEqual("OK", validation, "VHD preparado para benchmark não passou na validação final");

        // The full benchmark runs only when the variable is exactly "1". It must then report all
        // four speeds above zero and use the same volume root as the preparation.
        if (Environment.GetEnvironmentVariable("LORVIMEX_BENCHMARK_VHD_FULL") == "1")
        {
            // Mantido como teste sob demanda: GitHub Actions executa PowerShell,
            // mas o benchmark completo adiciona tempo sem validar a preparação offline.
            var benchmark = await DiskPerformanceTestService.RunAsync(disk, 256L * 1024 * 1024);
            Assert(benchmark.SequentialReadMegabytesPerSecond > 0 &&
                   benchmark.SequentialWriteMegabytesPerSecond > 0 &&
                   benchmark.Random4KReadMegabytesPerSecond > 0 &&
                   benchmark.Random4KWriteMegabytesPerSecond > 0,
                "benchmark completo no VHD não produziu todas as métricas");
            AssertEqual(
                Path.GetPathRoot(prepared.VolumeRoot),
                Path.GetPathRoot(benchmark.VolumeRoot),
                "benchmark completo trocou o volume VHD preparado");
        }
    }
    private static async Task CompactGptPreparationDoesNotExpand(string root)
    {
        // Cria num VHDX descartável um layout GPT com ESP, MSR, NTFS do Windows e uma partição de
        // recuperação posterior. A preparação para um destino menor não pode expandir o NTFS que já
        // cabe e deve remover somente a partição posterior.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        await using var staging = await CompactNtfsCloneStager.CreateAsync(
            4294967296L,
            134217728L);
        var layoutText = await RunOwnedVhdPowerShellAsync(
            staging,
            """
            Initialize-Disk -Number $disk.Number -PartitionStyle GPT -ErrorAction Stop | Out-Null
            $esp = New-Partition -DiskNumber $disk.Number -Size 100MB -AssignDriveLetter -GptType '{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}' -ErrorAction Stop
            Format-Volume -Partition $esp -FileSystem FAT32 -NewFileSystemLabel 'SYSTEM' -Confirm:$false -Force -ErrorAction Stop | Out-Null
            New-Partition -DiskNumber $disk.Number -Size 16MB -GptType '{e3c9e316-0b5c-4db8-817d-f92df00215ae}' -ErrorAction Stop | Out-Null
            $windows = New-Partition -DiskNumber $disk.Number -Size 2GB -AssignDriveLetter -GptType '{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}' -ErrorAction Stop
            Format-Volume -Partition $windows -FileSystem NTFS -NewFileSystemLabel 'WINDOWS' -Confirm:$false -Force -ErrorAction Stop | Out-Null
            New-Partition -DiskNumber $disk.Number -Size 512MB -GptType '{de94bba4-06d1-4d40-a16a-bfd50179d6ac}' -ErrorAction Stop | Out-Null
            $windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber $windows.PartitionNumber -ErrorAction Stop
            [pscustomobject]@{
              Number = [int]$windows.PartitionNumber
              Offset = [int64]$windows.Offset
              Size = [int64]$windows.Size
            } | ConvertTo-Json -Compress
            """);
        using var layout = JsonDocument.Parse(layoutText);
        var number = layout.RootElement.GetProperty("Number").GetInt32();
        var offset = layout.RootElement.GetProperty("Offset").GetInt64();
        var originalSize = layout.RootElement.GetProperty("Size").GetInt64();
        // targetSize is offset + size + 128 MiB, so for a partition at O of size S the NTFS
        // already fits with room to spare. The size must therefore stay S and WasResized false,
        // and the bound below holds with 127 MiB left after its 1 MiB margin.
        var targetSize = offset + originalSize + 128L * 1024 * 1024;
        var result = await staging.PrepareGptNtfsForSmallerDiskAsync(number, offset, targetSize, CancellationToken.None);
        AssertEqual(
            originalSize,
            result.OriginalSize,
            "preparo GPT não registrou o tamanho NTFS original");
        AssertEqual(
            originalSize,
            result.Size,
            "preparo GPT expandiu uma partição Windows que já cabia");
        Assert(
            !result.WasResized,
            "preparo GPT informou redução quando o NTFS já cabia");
        // Only one partition lies after the NTFS one in this layout, so a count of 1 means only it
        // was removed.
        AssertEqual(
            1,
            result.RemovedPartitions,
            "preparo GPT não removeu somente a partição posterior de laboratório");
        Assert(
            result.Offset + result.Size + 1024 * 1024 <= targetSize,
            "preparo GPT deixou o NTFS fora do destino menor");
    }
    /// <summary>
    /// Creates a staging under a fixed key and marks it ready, then requests the same key with
    /// long.MaxValue as the space needed; a hit can only come from a cache check made before the
    /// space check.
    /// </summary>
    private static async Task ExistingCompactCachePrecedesSpaceReservation(string root)
    {
        // Uma atualização sob pressão de espaço livre não deve destruir o cache íntegro só para
        // "recalcular" uma escolha de tamanho já comprovada. O tamanho máximo é exagerado de propósito:
        // se a validação do cache ocorrer depois da reserva, este teste falha com falta de espaço.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Primeira criação materializa o cache e, como no fluxo real de sucesso, grava o marcador.
        var first = await CompactNtfsCloneStager.CreateAsync(
            128L * 1024 * 1024,
            1024 * 1024,
            cacheKey: "0123456789abcdef0123456789abcdef");
        await using (first)
        {
            Assert(
                !first.IsCacheHit,
                "o primeiro staging não deveria existir em cache");
            // Marked ready before the block's dispose, so the file is kept for the hit the second
            // CreateAsync must report.
            first.MarkCacheReady();
        }

        // Requisito de espaço impossível na máquina de teste: só passa se o cache for validado antes da reserva.
        var second = await CompactNtfsCloneStager.CreateAsync(
            128L * 1024 * 1024,
            long.MaxValue,
            cacheKey: "0123456789abcdef0123456789abcdef");
        await using (second)
        {
            Assert(
                second.IsCacheHit,
                "o cache pronto não foi reutilizado antes da verificação de espaço livre");
        }
    }
}
