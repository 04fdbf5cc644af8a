/*
 * Self-test cases for the imaging tool, each a static method that returns a Task and checks its
 * results with Assert or AssertEqual and a Portuguese message. Some tests read repository source
 * files as plain text and check that exact identifiers and user-facing strings are present or
 * absent, so renaming those members or rewording those messages breaks them. Others drive
 * RestoreBatchCoordinator with stub restore delegates to check parallel overlap, per-target
 * completion, sequential stop or skip, and failure summaries. The rest build DiskInfo and
 * SmartDiskData values and check how DiskHealthClassifier maps life, warning bits and temperature
 * to statuses and colours.
 */
namespace GallaRia.Tests;

using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.ViewModels;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Checks by text search that direct compact restore onto a smaller disk happens only after the
    /// Smart map is validated, that canonical and old BRDX images take different paths, and that
    /// truncated blocks are refused.
    /// </summary>
    private static Task DirectCompactRestoreContract(String c)
    {
        // All searches below use ordinal comparison, so case, spacing and Portuguese accents in
        // the source files must match exactly.
        var engine=File.ReadAllText(FindRepositoryFile(Path.Combine("Engine","LorvimexEngine.cs")));
        var adapter=File.ReadAllText(FindRepositoryFile(Path.Combine("Services","LorvimexEngineAdapter.cs")));
        var main=File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels","MainViewModel.cs")));
        // The substrings are joined with &&, so a failure does not say which one is missing; check
        // each one by hand when this assertion fails.
        Assert(engine.Contains("AllowSmallerSmartTarget",StringComparison.Ordinal)&&
            engine.Contains("ValidateCompactClone(metadata, destination.Length)",StringComparison.Ordinal)&&
            engine.Contains("staging VHDX dispensado",StringComparison.Ordinal),"motor deve aceitar destino menor diretamente somente após validar o mapa Smart");
        Assert(adapter.Contains("ReadRestoreProfile",StringComparison.Ordinal)&&
            adapter.Contains("BrdxImageGeneration.Canonical",StringComparison.Ordinal)&&
            main.Contains("profile.Generation == BrdxImageGeneration.Canonical",StringComparison.Ordinal)&&
            main.Contains("BRDX antiga detectada",StringComparison.Ordinal)&&
            main.Contains("PrepareCompactRestoreAsync",StringComparison.Ordinal),
            "orquestrador deve distinguir BRDX canônica de BRDX antiga e preservar o método compatível legado");
        // The bounds expression must appear verbatim, with the same spacing, for this check to
        // pass.
        Assert(engine.Contains("entry.SourceOffset + entry.OriginalLength > destination.Length",StringComparison.Ordinal)&&
            engine.Contains("ApplyCompactGptLayoutAsync",StringComparison.Ordinal),
            "restore direto deve recusar bloco truncado e reconstruir a GPT para o tamanho real");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks by text search that the backup computes the NTFS minimum size, writes compact
    /// geometry into a canonical BRDX and keeps the original capacity apart from the restorable
    /// size.
    /// </summary>
    private static Task CanonicalBackupContract(String c)
    {
        var engine=File.ReadAllText(FindRepositoryFile(Path.Combine("Engine","LorvimexEngine.cs")));
        var contracts=File.ReadAllText(FindRepositoryFile(Path.Combine("Engine","LorvimexEngineContracts.cs")));
        var adapter=File.ReadAllText(FindRepositoryFile(Path.Combine("Services","LorvimexEngineAdapter.cs")));
        var staging=File.ReadAllText(FindRepositoryFile(Path.Combine("Services","CompactNtfsCloneStager.cs")));
        // The override names tie the adapter to the metadata fields checked at the end: the
        // original source length comes from the descriptor, and the minimum restore size comes
        // from the compact disk size.
        Assert(adapter.Contains("QueryMinimumSafeDiskSizeAsync",StringComparison.Ordinal)&&
            adapter.Contains("Preparando layout portátil",StringComparison.Ordinal)&&
            adapter.Contains("CanonicalCompactLayout = true",StringComparison.Ordinal)&&
            adapter.Contains("OriginalSourceLengthOverride = descriptor.Length",StringComparison.Ordinal)&&
            adapter.Contains("MinimumRestoreSizeOverride = compactDiskSize",StringComparison.Ordinal)&&
            adapter.Contains("EnsureCanonicalCompactImage",StringComparison.Ordinal),
            "backup deve calcular o mínimo NTFS e validar uma BRDX definitiva com geometria compacta");
        Assert(adapter.Contains("EnsureSmartImageDoesNotRequireRawFallback",StringComparison.Ordinal)&&
            adapter.Contains("interrompida antes de ler o disco inteiro",StringComparison.Ordinal),
            "imagem canônica deve recusar fallback RAW de partição de dados, sem copiar silenciosamente a capacidade total");
        // The first two checks are negative: they pass only while these declarations are absent
        // from the adapter.
        Assert(!adapter.Contains("var sourceArchivePath",StringComparison.Ordinal)&&
            !adapter.Contains("await using var compactDisk",StringComparison.Ordinal)&&
            adapter.Contains("Imagem canônica concluída em duas passagens de dados",StringComparison.Ordinal),
            "backup portátil não pode recriar BRDX intermediária nem executar a antiga clonagem para um segundo VHDX");
        // Get-PartitionSupportedSize and Resize-Partition are Windows Storage PowerShell cmdlets,
        // so the stager must shrink partitions through PowerShell and apply a safety margin above
        // the reported minimum.
        Assert(staging.Contains("Get-PartitionSupportedSize",StringComparison.Ordinal)&&
            staging.Contains("MinimumPartitionSize",StringComparison.Ordinal)&&
            staging.Contains("safetyMargin",StringComparison.Ordinal)&&
            staging.Contains("Resize-Partition",StringComparison.Ordinal),
            "preparação da imagem deve usar o mínimo informado pelo NTFS com margem de segurança");
        Assert(contracts.Contains("OriginalSourceLength",StringComparison.Ordinal)&&
            contracts.Contains("MinimumRestoreSize",StringComparison.Ordinal)&&
            contracts.Contains("CanonicalCompactLayout",StringComparison.Ordinal)&&
            engine.Contains("OriginalSourceLengthOverride",StringComparison.Ordinal),
            "metadata BRDX deve distinguir a capacidade física original da geometria restaurável");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs three targets through the parallel coordinator and checks that they overlap, that one
    /// target can report Completed while the others still run, and that duplicate disk numbers are
    /// refused.
    /// </summary>
    private static async Task RestoreParallelScheduling(String c)
    {
        var coordinator=new RestoreBatchCoordinator();
        var disks=new[]
        {
            new DiskInfo{Number="1",Model="Destino A"},
            new DiskInfo{Number="2",Model="Destino B"},
            new DiskInfo{Number="3",Model="Destino C"}
        };
        var active=0;
        var maximumActive=0;
        // Concurrent collections are used because the state callback may run on several threads at
        // once.
        var states=new System.Collections.Concurrent.ConcurrentBag<(String Number,RestoreQueueState State)>();
        // RunContinuationsAsynchronously keeps TrySetResult from resuming the test body inline
        // inside the coordinator's callback.
        var firstCompleted=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var releaseSlowerTargets=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var restoreTask=coordinator.RestoreParallelAsync(
            disks,
            async(disk,token)=>
            {
                // Records the highest number of delegates running at once without a lock.
                var currentActive=Interlocked.Increment(ref active);
                // Compare-and-swap loop: if maximumActive is 1 and this call sees 2, the exchange
                // writes 2. If another thread has already raised it to 2, the loop condition fails
                // and the loop exits.
                while(currentActive>Volatile.Read(ref maximumActive))
                {
                    var previous=Volatile.Read(ref maximumActive);
                    if(Interlocked.CompareExchange(ref maximumActive,currentActive,previous)==previous)break;
                }
                // Disk 1 finishes after 30 ms, while disks 2 and 3 block until
                // releaseSlowerTargets is set, so disk 1 completes while the other two are still
                // running.
                if(disk.Number=="1")await Task.Delay(TimeSpan.FromMilliseconds(30),token);
                else await releaseSlowerTargets.Task.WaitAsync(token);
                Interlocked.Decrement(ref active);
                return new RestoreTargetResult(disk,RestoreFailureKind.None,"");
            },
            (disk,state)=>
            {
                states.Add((disk.Number,state));
                // Disk 1 reaching Completed is the signal the test body waits for below.
                if(disk.Number=="1"&&state==RestoreQueueState.Completed)firstCompleted.TrySetResult();
            },
            CancellationToken.None);

        // WaitAsync throws TimeoutException if disk 1 does not report Completed within two
        // seconds, so a stalled scheduler fails the test instead of hanging it.
        await firstCompleted.Task.WaitAsync(TimeSpan.FromSeconds(2));
        // The batch task must still be pending here because disks 2 and 3 are still waiting on
        // releaseSlowerTargets.
        Assert(!restoreTask.IsCompleted,"um card deve poder ficar Concluído enquanto os demais destinos continuam em progresso");
        Assert(states.Any(entry=>entry.Number=="1"&&entry.State==RestoreQueueState.Completed)&&
            states.Any(entry=>entry.Number!="1"&&entry.State==RestoreQueueState.Running),
            "Concluído individual não pode aguardar o fim de todo o lote");
        // Unblocks disks 2 and 3 so the batch can finish; without this the await below never
        // returns.
        releaseSlowerTargets.TrySetResult();

        var result=await restoreTask;
        // maximumActive is read only after the batch has finished, so every update from the
        // delegates is already in place.
        Assert(maximumActive>1,"modo paralelo deve manter mais de um destino ativo");
        AssertEqual(3,result.CompletedTargets,"todos os destinos paralelos deveriam concluir");
        // Exactly three Running entries means each target was reported as running once.
        Assert(states.Count(entry=>entry.State==RestoreQueueState.Running)==3,
            "todos os destinos paralelos devem entrar no estado Restaurando agora");
        var duplicateRejected=false;
        try
        {
            // Both delegates throw InvalidOperationException, which the catch below does not
            // handle. So the test fails if the coordinator schedules or reports anything before it
            // rejects the repeated disk number.
            await coordinator.RestoreParallelAsync(
                [disks[0],disks[0]],
                (_,_)=>throw new InvalidOperationException("Nenhuma restauração deve iniciar."),
                (_,_)=>throw new InvalidOperationException("Nenhum destino duplicado deve entrar na fila."),
                CancellationToken.None);
        }
        catch(ArgumentException)
        {
            duplicateRejected=true;
        }
        Assert(duplicateRejected,"o mesmo número de disco deve ser rejeitado antes de agendar o lote");
    }

    /// <summary>
    /// Checks sequential order, continue-on-error and stop-on-error, and checks that a faulted task
    /// in parallel mode becomes a counted failure whose message names the disk.
    /// </summary>
    private static async Task RestoreSequentialScheduling(String c)
    {
        var coordinator=new RestoreBatchCoordinator();
        var disks=new[]
        {
            new DiskInfo{Number="1",Model="Destino A"},
            new DiskInfo{Number="2",Model="Destino B"},
            new DiskInfo{Number="3",Model="Destino C"}
        };
        // A plain List is enough because the sequential delegates never run concurrently.
        var executionOrder=new List<String>();

        var skipResult=await coordinator.RestoreSequentialAsync(
            disks,
            (disk,_)=>
            {
                executionOrder.Add(disk.Number);
                // Disk 2 fails through its result kind rather than by throwing, so the coordinator
                // must count failures from RestoreFailureKind.
                var kind=disk.Number=="2"?RestoreFailureKind.Exception:RestoreFailureKind.None;
                return Task.FromResult(new RestoreTargetResult(disk,kind,""));
            },
            (_,_)=>{},
            stopOnError:false,
            cancellationToken:CancellationToken.None);
        // Three executions, two completions and one failure show that with stopOnError false the
        // failure of disk 2 did not stop disk 3.
        AssertEqual("1,2,3",String.Join(',',executionOrder),"fila configurada para pular erro deve continuar na ordem");
        AssertEqual(2,skipResult.CompletedTargets,"dois destinos deveriam concluir ao pular a falha");
        AssertEqual(1,skipResult.FailedTargets,"a falha sequencial deveria ser contabilizada");

        // Disk 2 returns a faulted task here, so the coordinator must catch the exception and turn
        // it into a failure result.
        var preservedFailureResult=await coordinator.RestoreParallelAsync(
            disks,
            (disk,_)=>disk.Number=="2"
                ?Task.FromException<RestoreTargetResult>(new IOException("Não foi possível remover a letra D: do disco: recurso CIM indisponível."))
                :Task.FromResult(new RestoreTargetResult(disk,RestoreFailureKind.None,"")),
            (_,_)=>{},
            CancellationToken.None);
        AssertEqual(1,preservedFailureResult.FailedTargets,"falha do CIM deve ser contabilizada como falha");
        AssertEqual(0,preservedFailureResult.RemovedTargets,"falha do CIM não significa que um disco foi removido");
        // The expected text shows the summary format: "Disco ", the disk number, a colon, then the
        // original exception message unchanged.
        AssertEqual("Disco 2: Não foi possível remover a letra D: do disco: recurso CIM indisponível.",
            preservedFailureResult.FirstFailureMessage,
            "o resumo deve preservar o destino e a causa original da falha no WinPE");
        AssertEqual(3,preservedFailureResult.TargetResults.Count,"resultados individuais não podem desaparecer no resumo");

        // The list is reused, so it is cleared so that only the stop-on-error run is recorded.
        executionOrder.Clear();
        var states=new List<(String Number,RestoreQueueState State)>();
        var stopResult=await coordinator.RestoreSequentialAsync(
            disks,
            (disk,_)=>
            {
                executionOrder.Add(disk.Number);
                var kind=disk.Number=="2"?RestoreFailureKind.Exception:RestoreFailureKind.None;
                return Task.FromResult(new RestoreTargetResult(disk,kind,""));
            },
            (disk,state)=>states.Add((disk.Number,state)),
            stopOnError:true,
            cancellationToken:CancellationToken.None);
        // Only "1,2" ran: the failure of disk 2 with stopOnError true stops the queue before disk
        // 3 starts.
        AssertEqual("1,2",String.Join(',',executionOrder),"fila configurada para parar não pode iniciar o terceiro destino");
        Assert(stopResult.StoppedOnError,"resultado deve informar que a fila parou por erro");
        AssertEqual(1,stopResult.SkippedTargets,"o destino restante deve ficar como não executado");
        Assert(states.Any(entry=>entry.Number=="3"&&entry.State==RestoreQueueState.Skipped),
            "destino pendente deve ficar visualmente como fila interrompida");
    }

    /// <summary>
    /// Writes a minimal BRDX file with a source serial into root, reads the serial back, and checks
    /// that a disk with that serial may be a restore target while a system disk may not.
    /// </summary>
    private static async Task RestoreAllowsOriginalSourceDisk(String root)
    {
        // FileMode.CreateNew below throws if this file already exists, so root must be a fresh
        // directory on each run.
        var imagePath=Path.Combine(root,"source-identity.brdx");
        // The metadata is serialized first because its byte length feeds MetadataLength and
        // IndexOffset in the header.
        var metadata=BrdxFormat.SerializeMetadata(new BrdxMetadata
        {
            SourceName="Disco de teste",
            SourceSerial="SERIAL-ORIGEM-123"
        });
        // The metadata is written directly after the header, so MetadataOffset 512 assumes the
        // header is 512 bytes long. The index follows the metadata: with 200 bytes of metadata,
        // IndexOffset would be 712. With zero index length and zero chunks the image holds no disk
        // data.
        var header=BrdxFormat.CreateHeader(new BrdxHeader
        {
            SourceLength=1024,
            PhysicalSectorSize=4096,
            LogicalSectorSize=512,
            ImageId=Guid.NewGuid(),
            CreatedUnixSeconds=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            MetadataOffset=512,
            MetadataLength=metadata.Length,
            IndexOffset=512+metadata.Length,
            IndexLength=0,
            ChunkCount=0,
            ChunkSize=1024*1024
        });
        // The stream is opened before the await using block, which then disposes it and flushes
        // the file before the adapter reads it.
        var stream=new FileStream(imagePath,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        await using(stream)
        {
            await stream.WriteAsync(header);
            await stream.WriteAsync(metadata);
        }

        var adapter=new LorvimexEngineAdapter();
        AssertEqual("SERIAL-ORIGEM-123",adapter.TryReadImageSourceSerial(imagePath),
            "serial da origem embutido na imagem deve continuar disponível como metadado");

        // 256L*1024*1024*1024 is 274877906944 bytes; the long suffix keeps the product from
        // overflowing Int32.
        var originalTarget=new DiskInfo
        {
            Number="7",
            Model="Disco original",
            SerialNumber="SERIAL-ORIGEM-123",
            SizeBytes=256L*1024*1024*1024
        };
        // A serial equal to the image's source serial must not block the disk from being a restore
        // target.
        Assert(MainViewModel.CanUseAsRestoreTarget(originalTarget),
            "o disco cujo serial coincide com a origem da imagem deve poder receber a restauração");
        // Same size but IsSystem true: the system disk is refused even though it is large enough.
        Assert(!MainViewModel.CanUseAsRestoreTarget(new DiskInfo
        {
            Number="0",
            SizeBytes=originalTarget.SizeBytes,
            IsSystem=true
        }),"a liberação do disco original não deve liberar o disco de sistema");
    }

    /// <summary>
    /// Checks that an operational HealthStatus of "Healthy" alone gives no SMART percentage, either
    /// in the model or in the deploy card.
    /// </summary>
    private static Task MissingSmartDoesNotInventHealth(String c)
    {
        var disk=new DiskInfo{HealthStatus="Healthy"};
        var card=new DeployTargetViewModel(disk,false,null,false);

        Assert(!disk.SmartHealthPercent.HasValue,"disco sem percentual SMART real deve retornar null");
        AssertEqual("Não disponível",disk.SmartHealthLabel,"estado operacional Healthy não equivale a SMART disponível");
        Assert(!card.HasSmartHealthPercentage,"a UI não deve renderizar barra percentual sem dado SMART real");
        AssertEqual("SMART: indisponível",card.SmartHealthPercentLabel,"a UI deve informar SMART indisponível sem inventar percentual");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that a percentage read directly and one derived from wear stay separate for each
    /// disk.
    /// </summary>
    private static Task DistinctSmartHealthPerDisk(String c)
    {
        var nvme=new DiskInfo{SmartLifeRemainingPercent=98};
        var sata=new DiskInfo{SmartWearPercent=56};

        AssertEqual(98d,nvme.SmartHealthPercent!.Value,"vida útil lida diretamente deve ser preservada");
        // Wear is turned into life remaining as 100 minus wear: 100 - 56 = 44.
        AssertEqual(44d,sata.SmartHealthPercent!.Value,"desgaste deve ser convertido individualmente em vida restante");
        Assert(nvme.SmartHealthPercent!.Value!=sata.SmartHealthPercent!.Value,
            "discos diferentes não podem compartilhar um valor de saúde");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the life-remaining boundary at 70 percent, the healthy case with every indicator set,
    /// and the ATA attribute fallback when no direct life value exists.
    /// </summary>
    private static Task DiskHealthWearZones(String c)
    {
        var classifier=new DiskHealthClassifier(new DiskHealthThresholds());
        // Local helper that sets only life remaining on a SATA SSD, so the boundary checks below
        // depend on nothing else.
        DiskHealthResult ClassifyLife(Int32 life)=>classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            Kind=SmartDiskKind.SataSsd,
            LifeRemainingPercent=life
        });

        // Every indicator is in its good range, so every reason counted below describes a passing
        // metric.
        var healthy=classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            Kind=SmartDiskKind.Nvme,
            LifeRemainingPercent=100,
            AvailableSparePercent=100,
            CriticalWarning=0,
            SmartStatusPassed=true,
            TemperatureCelsius=35,
            ReallocatedSectorCount=0,
            CurrentPendingSectorCount=0,
            OfflineUncorrectableSectorCount=0
        });
        AssertEqual(DiskHealthStatus.Healthy,healthy.OverallStatus,"disco sem alertas deveria ser saudável");
        AssertEqual("#2ecc71",healthy.OverallColorHex,"saúde deveria usar o verde configurado");
        Assert(healthy.Reasons.Count>=5,"resultado deveria explicar os indicadores avaliados");
        AssertEqual(100,healthy.RawMetrics.LifeRemainingPercent!.Value,"métricas brutas deveriam preservar a vida usada no cálculo");

        // The boundary is inclusive: 70 is Healthy and 69 is Warning.
        AssertEqual(DiskHealthStatus.Healthy,ClassifyLife(70).OverallStatus,"70% é o limite inferior saudável");
        AssertEqual(DiskHealthStatus.Warning,ClassifyLife(69).OverallStatus,"menos de 70% deve alertar sem marcar o disco como falha");

        // No direct life value is given, so life must come from the ATA normalized attributes,
        // keyed by attribute ID.
        var ata=classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            Kind=SmartDiskKind.SataSsd,
            AtaNormalizedAttributeValues=new Dictionary<Int32,Int32>
            {
                [202]=70,
                [233]=60,
                [231]=40
            }
        });
        // Attribute 231 is chosen and gives life 40, which is below 70 and therefore yields
        // Warning.
        AssertEqual(40,ata.RawMetrics.LifeRemainingPercent!.Value,"fallback ATA deveria respeitar a prioridade 231, 233 e 202");
        AssertEqual(231,ata.RawMetrics.SelectedAtaLifeAttributeId!.Value,"métricas deveriam registrar qual atributo ATA foi usado");
        AssertEqual(DiskHealthStatus.Warning,ata.OverallStatus,"vida ATA abaixo de 70% deveria alertar sem indicar falha");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the states that override other indicators: any NVMe critical warning bit, a failed
    /// SMART status, and SMART reported as unavailable.
    /// </summary>
    private static Task DiskHealthForcedCriticalStates(String c)
    {
        var classifier=new DiskHealthClassifier(new DiskHealthThresholds());
        // Life, temperature and everything else look healthy, so only the 0x04 warning bit can
        // cause Critical here.
        var criticalByWarningBit=classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            Kind=SmartDiskKind.Nvme,
            LifeRemainingPercent=100,
            CriticalWarning=0x04,
            TemperatureCelsius=35
        });
        AssertEqual(DiskHealthStatus.Critical,criticalByWarningBit.OverallStatus,
            "qualquer bit de Critical Warning deveria forçar crítico");

        // Kind is left unset, so a failed SMART status must force Critical regardless of drive
        // type.
        var criticalBySmartStatus=classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            LifeRemainingPercent=100,
            SmartStatusPassed=false,
            TemperatureCelsius=35
        });
        AssertEqual(DiskHealthStatus.Critical,criticalBySmartStatus.OverallStatus,
            "smart_status false deveria forçar crítico");

        // Life and temperature values are present, but IsSmartAvailable false must still yield
        // Unavailable and grey rather than a classification built from those values.
        var unavailable=classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=false,
            LifeRemainingPercent=100,
            TemperatureCelsius=35
        });
        AssertEqual(DiskHealthStatus.Unavailable,unavailable.OverallStatus,
            "SMART indisponível não pode virar uma classificação inventada");
        AssertEqual("#95a5a6",unavailable.OverallColorHex,"SMART indisponível deveria usar cinza");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the default temperature zones, that temperature colour is separate from the overall
    /// status, and that manufacturer limits replace the defaults.
    /// </summary>
    private static Task DiskHealthTemperatureZones(String c)
    {
        var classifier=new DiskHealthClassifier(new DiskHealthThresholds());
        // Only temperature is set, so temperature alone decides the overall status.
        DiskHealthResult AtTemperature(Int32 temperature)=>classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            TemperatureCelsius=temperature
        });

        // Default zones: up to 50 °C is green, 51 to 65 °C is orange with Warning, and 66 °C and
        // above is red.
        AssertEqual("#2ecc71",AtTemperature(50).TemperatureColorHex,"50 °C deveria ter texto verde");
        AssertEqual(DiskHealthStatus.Healthy,AtTemperature(50).OverallStatus,
            "temperatura adequada deveria ser saudável quando é o único indicador");
        AssertEqual("#f39c12",AtTemperature(51).TemperatureColorHex,"51 °C deveria ter texto laranja");
        AssertEqual(DiskHealthStatus.Warning,AtTemperature(65).OverallStatus,"65 °C ainda deveria ficar em atenção");
        AssertEqual("#e74c3c",AtTemperature(66).TemperatureColorHex,"66 °C deveria ter texto vermelho");

        // Life of 8 percent alone yields only Warning, and the temperature colour is worked out
        // separately, so 40 °C stays green.
        var worstWithTemperatureOk=classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            LifeRemainingPercent=8,
            TemperatureCelsius=40
        });
        AssertEqual(DiskHealthStatus.Warning,worstWithTemperatureOk.OverallStatus,
            "vida útil baixa isolada deveria deixar o disco em atenção, não em falha");
        AssertEqual("#2ecc71",worstWithTemperatureOk.TemperatureColorHex,
            "temperatura adequada deveria continuar verde mesmo com wear crítico");

        // Under the default zones 58 °C would be orange. With a manufacturer warning limit of 60
        // and a critical limit of 75, it counts as Healthy.
        var manufacturerThresholds=classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            TemperatureCelsius=58,
            WarningTemperatureCelsius=60,
            CriticalTemperatureCelsius=75
        });
        AssertEqual(DiskHealthStatus.Healthy,manufacturerThresholds.OverallStatus,
            "limites térmicos válidos do fabricante deveriam substituir o fallback");
        return Task.CompletedTask;
    }
}
