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

    /// <summary>
    /// Checks the NVMe spare against the default and the drive's own limit, the sector counters,
    /// and that the worst indicator decides the overall status.
    /// </summary>
    private static Task DiskHealthSpareAndSectorZones(String c)
    {
        var classifier=new DiskHealthClassifier(new DiskHealthThresholds());
        DiskHealthStatus Classify(Int32? spare,Int32? spareLimit,Int64? reallocated,Int64? pending)=>classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable=true,
            Kind=SmartDiskKind.Nvme,
            LifeRemainingPercent=100,
            AvailableSparePercent=spare,
            AvailableSpareThresholdPercent=spareLimit,
            ReallocatedSectorCount=reallocated,
            CurrentPendingSectorCount=pending
        }).OverallStatus;

        AssertEqual(DiskHealthStatus.Healthy,Classify(60,null,null,null),"reserva de 60% é saudável");
        AssertEqual(DiskHealthStatus.Warning,Classify(40,null,null,null),"reserva abaixo de 50% deve alertar");
        AssertEqual(DiskHealthStatus.Critical,Classify(15,null,null,null),"reserva abaixo de 20% é crítica");
        AssertEqual(DiskHealthStatus.Critical,Classify(30,35,null,null),"reserva abaixo do limite do próprio drive é crítica");
        AssertEqual(DiskHealthStatus.Warning,Classify(100,null,3,0),"poucos setores realocados devem alertar");
        AssertEqual(DiskHealthStatus.Critical,Classify(100,null,11,0),"mais de 10 setores realocados é crítico");
        AssertEqual(DiskHealthStatus.Critical,Classify(100,null,0,1),"setor pendente vence vida e reserva saudáveis");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that the event fires only when a known disk changes status, with the earlier status.
    /// </summary>
    private static Task DiskHealthTransitionEvent(String c)
    {
        var classifier=new DiskHealthClassifier(new DiskHealthThresholds());
        var events=new List<DiskHealthStatusChangedEventArgs>();
        classifier.HealthStatusChanged+=(_,e)=>events.Add(e);
        SmartDiskData Disk(String identity,Int32 life)=>new(){DiskIdentity=identity,IsSmartAvailable=true,LifeRemainingPercent=life};

        classifier.Classify(Disk("PNP:DISK1",90));
        classifier.Classify(Disk("PNP:DISK1",85));
        classifier.Classify(Disk("PNP:DISK2",50));
        AssertEqual(0,events.Count,"primeira leitura e estado repetido não são transições");
        classifier.Classify(Disk("PNP:DISK1",50));
        AssertEqual(1,events.Count,"mudança de saudável para atenção deve disparar um evento");
        AssertEqual("PNP:DISK1",events[0].DiskIdentity,"evento deve identificar o disco");
        AssertEqual(DiskHealthStatus.Healthy,events[0].PreviousStatus,"evento deve trazer o estado anterior");
        AssertEqual(DiskHealthStatus.Warning,events[0].Current.OverallStatus,"evento deve trazer o estado atual");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that the DiskHealthThresholds section of appsettings replaces only the keys it names,
    /// and that an unreadable file falls back to the defaults.
    /// </summary>
    private static Task DiskHealthConfigurationOverride(String c)
    {
        var path=Path.Combine(c,"appsettings.json");
        File.WriteAllText(path,"""{"DiskHealthThresholds":{"healthyLifeMinimumPercent":80,"WarningColorHex":"#ffaa00"}}""");
        var thresholds=DiskHealthThresholds.LoadFromAppSettings(path);
        AssertEqual(65,thresholds.WarningTemperatureMaximumCelsius,"chaves ausentes mantêm o padrão");
        var result=new DiskHealthClassifier(thresholds).Classify(new SmartDiskData{IsSmartAvailable=true,LifeRemainingPercent=75});
        AssertEqual(DiskHealthStatus.Warning,result.OverallStatus,"limite de vida configurado deve valer");
        AssertEqual("#ffaa00",result.OverallColorHex,"cor configurada deve valer");
        File.WriteAllText(path,"{");
        AssertEqual(70,DiskHealthThresholds.LoadFromAppSettings(path).HealthyLifeMinimumPercent,"appsettings inválido volta ao padrão");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Parses an NVMe SMART / Health log page and checks the drive's own life, spare and temperature.
    /// </summary>
    private static Task NvmeHealthParser(String c)
    {
        var log=new Byte[512];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(1),310);
        log[3]=100;
        log[4]=10;
        log[5]=3;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(128),5000);
        var reading=DiskInventoryService.ParseNvmeHealthLog(log);
        AssertEqual(97,reading.Data.LifeRemainingPercent!.Value,"vida NVMe deve ser 100 menos percentage_used");
        AssertEqual(37,reading.Data.TemperatureCelsius!.Value,"temperatura NVMe vem em Kelvin");
        AssertEqual(10,reading.Data.AvailableSpareThresholdPercent!.Value,"limite de reserva do drive deve ser lido");
        AssertEqual(5000L,reading.PowerOnHours!.Value,"horas ligadas devem ser lidas");
        AssertEqual(DiskHealthStatus.Healthy,new DiskHealthClassifier(new DiskHealthThresholds()).Classify(reading.Data).OverallStatus,"NVMe saudável");
        try
        {
            DiskInventoryService.ParseNvmeHealthLog(new Byte[64]);
            throw new InvalidOperationException("log NVMe curto deve ser recusado");
        }
        catch(InvalidDataException)
        {
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Parses ATA SMART tables: a hard disk's wear-like attributes and a table without life
    /// attributes give no percentage; an SSD's attribute 231 does.
    /// </summary>
    private static Task SatHealthParser(String c)
    {
        Byte[] Table(params (Int32 Id,Int32 Value,Int64 Raw)[] rows)
        {
            var data=new Byte[512];
            for(var i=0;i<rows.Length;i++)
            {
                var offset=2+12*i;
                data[offset]=(Byte)rows[i].Id;
                data[offset+3]=(Byte)rows[i].Value;
                BitConverter.GetBytes(rows[i].Raw).AsSpan(0,6).CopyTo(data.AsSpan(offset+5));
            }
            return data;
        }
        var classifier=new DiskHealthClassifier(new DiskHealthThresholds());

        var hdd=DiskInventoryService.ParseAtaSmartData(Table((5,100,0),(9,100,1234),(194,64,36),(231,90,0)),SmartDiskKind.HardDisk);
        Assert(!classifier.Classify(hdd.Data).RawMetrics.LifeRemainingPercent.HasValue,"HDD não tem vida útil por atributo de SSD");
        AssertEqual(36,hdd.Data.TemperatureCelsius!.Value,"temperatura ATA vem do atributo 194");
        AssertEqual(1234L,hdd.PowerOnHours!.Value,"horas ligadas vêm do atributo 9");
        var ssdWithout=DiskInventoryService.ParseAtaSmartData(Table((5,100,0),(194,64,36)),SmartDiskKind.SataSsd);
        Assert(!classifier.Classify(ssdWithout.Data).RawMetrics.LifeRemainingPercent.HasValue,"SSD sem atributo de vida não ganha percentual");
        var ssd=DiskInventoryService.ParseAtaSmartData(Table((231,88,0)),SmartDiskKind.SataSsd);
        AssertEqual(88,classifier.Classify(ssd.Data).RawMetrics.LifeRemainingPercent!.Value,"SSD com atributo 231 informa a vida");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the smartctl arguments on the physical-drive alias and the NVMe part of its JSON.
    /// </summary>
    private static Task SmartCtlWindowsPathAndParser(String c)
    {
        AssertEqual("-a -j /dev/pd0",DiskInventoryService.BuildSmartCtlArguments(0,"SATA","ST2000DM008"),"SATA interno usa /dev/pdN sem tipo");
        AssertEqual("-a -j -d nvme /dev/pd3",DiskInventoryService.BuildSmartCtlArguments(3,"NVMe","Samsung SSD 980"),"NVMe deve ser lido como NVMe");
        var reading=DiskInventoryService.ParseSmartCtlJson("""
            {"smart_status":{"passed":true},"temperature":{"current":41},
             "nvme_smart_health_information_log":{"critical_warning":0,"temperature":41,"available_spare":100,
               "available_spare_threshold":10,"percentage_used":2,"power_on_hours":1200}}
            """);
        AssertEqual(SmartDiskKind.Nvme,reading.Data.Kind,"JSON com log NVMe é NVMe");
        AssertEqual(98,reading.Data.LifeRemainingPercent!.Value,"vida NVMe do smartctl deve ser preservada");
        AssertEqual(100,reading.Data.AvailableSparePercent!.Value,"reserva NVMe deve ser lida");
        AssertEqual(1200L,reading.PowerOnHours!.Value,"horas NVMe devem ser lidas");
        Assert(reading.Data.SmartStatusPassed==true,"smart_status deve ser lido");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The WinPE media copies the whole program folder, where smartctl.exe is looked for, and the
    /// disk refresh still reads SMART after the fast listing.
    /// </summary>
    private static Task WinPeSmartToolsPackagingContract(String c)
    {
        var script=WinPeCreationService.BuildCreateScript(90,@"C:\Lorvimex\App",@"C:\Lorvimex\Lab\workspace",@"C:\ADK\copype.cmd",
            @"C:\ADK\MakeWinPEMedia.cmd",@"C:\ADK\bootsect.exe",@"C:\ADK\DandISetEnv.bat",@"C:\ADK\WinPE_OCs",
            @"C:\Lorvimex\App\assets\winpe-drivers",@"C:\Lorvimex\Lab\manifest.json","pt-BR");
        var copy=script.Split('\n').FirstOrDefault(line=>line.Contains("robocopy \"%APPDIR%\" \"%MOUNT%\\GallaRia\"",StringComparison.Ordinal));
        Assert(copy is not null&&!copy.Contains("/XF",StringComparison.OrdinalIgnoreCase)&&!copy.Contains("smartctl",StringComparison.OrdinalIgnoreCase),
            "o WinPE deve receber a pasta inteira do programa, com o smartctl.exe");
        var inventory=File.ReadAllText(FindRepositoryFile(Path.Combine("Services","DiskInventoryService.cs")));
        var refresh=File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels","MainViewModel.CloneChecksAndDiskRefresh.cs")));
        Assert(inventory.Contains("Path.Combine(AppContext.BaseDirectory, \"smartctl.exe\")",StringComparison.Ordinal)
            &&refresh.Contains("_diskInventory.EnrichDisksAsync(disks, refreshToken)",StringComparison.Ordinal),
            "o smartctl é procurado ao lado do programa e a leitura SMART continua no WinPE");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A ready compact cache is attached before the staging space is reserved, and its cleanup is
    /// deferred: a cache hit or a cache marked ready is kept when the stager is disposed.
    /// </summary>
    private static Task CompactRestoreCleanupIsDeferred(String c)
    {
        var source=File.ReadAllText(FindRepositoryFile(Path.Combine("Services","CompactNtfsCloneStager.cs")));
        var cacheHit=source.IndexOf("cache hit antes da reserva de espaço",StringComparison.Ordinal);
        var reservation=source.IndexOf("var stagingRoot = await SelectStagingRootAsync(",StringComparison.Ordinal);
        Assert(cacheHit>=0&&reservation>cacheHit,"cache pronto deve ser usado antes de reservar espaço para um novo staging");
        Assert(source.Contains("preserveOnDispose = cacheHit;",StringComparison.Ordinal)
            &&source.Contains("if (!preserveOnDispose)",StringComparison.Ordinal),
            "o cache compacto pronto não deve ser apagado ao fim do restore");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the smartctl device types of the USB docks by bridge name, and an ATA SSD's life
    /// read from a named attribute.
    /// </summary>
    private static Task SmartCtlAtaLifeAndBridgeNames(String c)
    {
        AssertEqual("-a -j -d sntjmicron /dev/pd4",DiskInventoryService.BuildSmartCtlArguments(4,"USB","JMicron JMS583 NVMe"),"dock JMicron");
        AssertEqual("-a -j -d sntasmedia /dev/pd4",DiskInventoryService.BuildSmartCtlArguments(4,"USB","ASMedia ASM2362"),"dock ASMedia");
        AssertEqual("-a -j -d sntrealtek /dev/pd4",DiskInventoryService.BuildSmartCtlArguments(4,"USB","Realtek RTL9210B"),"dock Realtek");
        AssertEqual("-a -j -d sat /dev/pd4",DiskInventoryService.BuildSmartCtlArguments(4,"USB","Generic SATA Bridge"),"demais docks USB usam SAT");
        var reading=DiskInventoryService.ParseSmartCtlJson("""
            {"rotation_rate":0,"smart_status":{"passed":true},"ata_smart_attributes":{"table":[
              {"id":5,"name":"Reallocated_Sector_Ct","value":100,"raw":{"value":0}},
              {"id":169,"name":"Percent_Lifetime_Remain","value":93,"raw":{"value":7}}]}}
            """);
        AssertEqual(SmartDiskKind.SataSsd,reading.Data.Kind,"rotação 0 é SSD SATA");
        AssertEqual(93,reading.Data.LifeRemainingPercent!.Value,"vida ATA deve vir do atributo nomeado");
        AssertEqual(0L,reading.Data.ReallocatedSectorCount!.Value,"setores realocados vêm do valor bruto");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that a disk keeps its identity when Windows renumbers it, and that two equal disks in
    /// different bays stay apart.
    /// </summary>
    private static Task StableDiskIdentity(String c)
    {
        const String bay1=@"\\\\?\\scsi#disk&ven_wdc&prod_blue#4&1a2b&0&000100#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";
        const String bay2=@"\\\\?\\scsi#disk&ven_wdc&prod_blue#4&1a2b&0&000200#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";
        String Row(Int32 number,String path)=>$$"""{"Number":{{number}},"Model":"WDC Blue","BusType":"SATA","SizeBytes":1000,"SerialNumber":"","Path":"{{path}}"}""";
        var before=DiskInventoryService.ParseInventory($"[{Row(1,bay1)},{Row(2,bay2)}]");
        var after=DiskInventoryService.ParseInventory($"[{Row(2,bay1)},{Row(3,bay2)}]");
        Assert(before[0].StableIdentity.StartsWith("PNP:",StringComparison.Ordinal),"identidade deve usar o caminho PnP");
        Assert(before[0].StableIdentity!=before[1].StableIdentity,"discos iguais em baias diferentes devem ser distintos");
        AssertEqual(before[0].StableIdentity,after[0].StableIdentity,"renumeração não deve mudar a identidade");
        AssertEqual(before[1].StableIdentity,after[1].StableIdentity,"renumeração não deve mudar a identidade da segunda baia");
        return Task.CompletedTask;
    }
}
