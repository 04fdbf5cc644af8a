/*
 * Self-tests for disk backup, restore and deployment, each taking a scratch root directory and
 * failing by throwing from the shared assertion helpers. Some run real backup and restore round
 * trips through BackupEngine on generated files under that root. Others drive the view models and
 * static helpers directly. The rest read repository source files or generated PowerShell scripts
 * and require or forbid exact text fragments, sometimes in a set order. Methods that never touch
 * the disk ignore the root and return a completed task. The language test changes the global
 * LocalizationService language and sets it back.
 */
namespace GallaRia.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.ViewModels;

public static partial class OperationProcessSelfTests
{
    private static async Task FileBackupRoundTrip(string root)
    {
        var source = Path.Combine(root, "roundtrip-source.bin");
        var backupDirectory = Path.Combine(root, "roundtrip-backup");
        var restoreDirectory = Path.Combine(root, "roundtrip-restore");
        // The length is 3,145,845 bytes, 117 past a whole number of mebibytes, so any block-sized
        // split leaves a partial tail that the round trip must carry intact.
        await File.WriteAllBytesAsync(source, BuildPattern(3 * 1024 * 1024 + 117));

        var backupProgress = new List<DiskImageProgress>();
        var engine = new BackupEngine();
        // Every report is collected in order, so the last entry shows whether the engine really
        // reached completion.
        var backup = await engine.CreateBackupAsync(source, backupDirectory, new InlineProgress<DiskImageProgress>(backupProgress.Add), CancellationToken.None);
        Assert(File.Exists(backup.ArchivePath), "o pacote de backup não foi criado");
        // The count check comes first so that an empty progress list fails the assertion instead
        // of throwing on the ^1 index; 99.9 leaves room for floating-point rounding below 100.
        Assert(backupProgress.Count > 0 && backupProgress[^1].Percent >= 99.9, "o backup não reportou conclusão real");

        var restoreProgress = new List<DiskImageProgress>();
        await engine.RestoreAsync(backup.ArchivePath, restoreDirectory, new InlineProgress<DiskImageProgress>(restoreProgress.Add), CancellationToken.None);
        // The test expects the restore to recreate the file under the restore directory with the
        // source's own file name.
        var restored = Path.Combine(restoreDirectory, Path.GetFileName(source));
        Assert(File.Exists(restored), "o arquivo restaurado não foi criado");
        // Comparing hashes rather than sizes catches any byte changed, lost or reordered between
        // backup and restore.
        var sourceHash = await HashFile(source);
        var restoredHash = await HashFile(restored);
        AssertEqual(sourceHash, restoredHash, "o conteúdo restaurado difere da origem");
        Assert(restoreProgress.Count > 0 && restoreProgress[^1].Percent >= 99.9, "a restauração não reportou conclusão real");
    }

    private static async Task FileBackupCancellation(string root)
    {
        var source = Path.Combine(root, "cancel-source.bin");
        var backupDirectory = Path.Combine(root, "cancel-backup");
        // This source is larger than the round-trip file, so cancellation lands during real work
        // rather than after it.
        await File.WriteAllBytesAsync(source, BuildPattern(4 * 1024 * 1024 + 31));
        using var cts = new CancellationTokenSource();
        // The very first progress report cancels the token, so the engine is stopped as early as
        // it can observe cancellation.
        var progress = new InlineProgress<DiskImageProgress>(_ => cts.Cancel());
        var engine = new BackupEngine();
        try
        {
            await engine.CreateBackupAsync(source, backupDirectory, progress, cts.Token);
            // Reaching this line means no cancellation was seen. This exception is not an
            // OperationCanceledException, so the catch below lets it through and the test fails.
            throw new InvalidOperationException("o backup deveria ter sido cancelado");
        }
        catch (OperationCanceledException)
        {
        }

        // Cancellation must also clean up, so not even a partial package with this extension may
        // remain in the backup directory.
        Assert(!Directory.EnumerateFiles(backupDirectory, "*.lorvimex").Any(), "pacote parcial deve ser removido após cancelamento");
    }

    private static Task SmallProgressIsVisible(string _)
    {
        var view = NewViewModel();
        // Total size is 61,203,283,968 bytes; the reports below move only a tiny fraction of it.
        view.BeginRestore("imagem.brdx", "Disco 2", "Um destino", 61_203_283_968L, parallelRestore: false);
        // 25,165,824 bytes (24 MiB) of that total is about 0.041%. Whole-number formatting would
        // round this to 0%, and a GB figure would read as 0 GB.
        view.Report(Progress("Restaurando", 0.04d, 25_165_824L, 61_203_283_968L, null));
        var text = view.ProgressText;
        // Either decimal separator is accepted because the text follows the current culture.
        Assert(text is "0.04%" or "0,04%", "progresso pequeno deve mostrar duas casas");
        Assert(view.BytesText.Contains("MB", StringComparison.Ordinal), "dados pequenos devem aparecer em MB para não parecer 0 GB");
        // 251,658,240 bytes (240 MiB) is about 0.41%, still under 1%, so two decimal places are
        // still expected.
        view.Report(Progress("Restaurando", 0.40d, 251_658_240L, 61_203_283_968L, null));
        text = view.ProgressText;
        Assert(text is "0.40%" or "0,40%", "progresso abaixo de 1% deve exibir duas casas");
        return Task.CompletedTask;
    }

    private static Task DeployTargetStartsUnselected(string _)
    {
        var disk = new DiskInfo
        {
            Number = "2",
            Model = "Msft Virtual Disk",
            SizeLabel = "16,0 GB",
            BusType = "USB"
        };
        // Even without a selection callback, the card must start unselected and build its label
        // from Number, here "2" giving "Disco 2".
        var target = new DeployTargetViewModel(disk, canSelect: false, onSelectionRequested: null);
        Assert(!target.IsSelected, "card de deploy não deve nascer selecionado automaticamente");
        AssertEqual("Disco 2", target.DiskNumberLabel, "número do disco deve ficar explícito no card");
        Assert(target.SelectionSummary.Contains("16,0 GB", StringComparison.Ordinal)
            && target.SelectionSummary.Contains("USB", StringComparison.Ordinal)
            && target.Model.Contains("Msft Virtual Disk", StringComparison.Ordinal),
            "seletor de deploy deve mostrar tamanho, conexão e nome do disco");
        return Task.CompletedTask;
    }

    private static Task DeployTargetResultPersistenceContract(string root)
    {
        // This is a text contract on the view model source. The rebuild method is sliced out from
        // its own signature up to the next method's signature, so renaming either one makes the
        // first assertion report the method as missing.
        var viewModelSource = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        var rebuildStart = viewModelSource.IndexOf("private void RefreshDeployTargets()", StringComparison.Ordinal);
        var rebuildEnd = viewModelSource.IndexOf("private bool CanSelectDeployTarget", rebuildStart, StringComparison.Ordinal);
        Assert(rebuildStart >= 0 && rebuildEnd > rebuildStart, "método de reconstrução dos destinos não foi encontrado");
        var rebuildSource = viewModelSource[rebuildStart..rebuildEnd];
        // The fragments require the rebuild to capture each card's status, progress, detail and
        // time, then restore them by the disk's result identity, from either the previous cards or
        // the result store.
        Assert(rebuildSource.Contains("var previousStates = DeployTargets", StringComparison.Ordinal)
            && rebuildSource.Contains("target.Status, target.Progress, target.ResultDetail, target.ResultCompletedAtUtc", StringComparison.Ordinal)
            && rebuildSource.Contains("var resultIdentity = GetDeployResultIdentity(disk)", StringComparison.Ordinal)
            && rebuildSource.Contains("previousStates.TryGetValue(resultIdentity", StringComparison.Ordinal)
            && rebuildSource.Contains("target.ApplyPersistentResult", StringComparison.Ordinal)
            && rebuildSource.Contains("_deployTargetResultStore.Find(resultIdentity)", StringComparison.Ordinal),
            "releitura deve restaurar resultados apenas por uma identidade confiável da mídia, nunca pela baia USB");

        // The two cards differ in number and serial, and their final states are set straight
        // through the setters.
        var completed = new DeployTargetViewModel(new DiskInfo
        {
            Number = "2",
            Model = "NVMe concluído",
            SizeBytes = 512L * 1024 * 1024 * 1024,
            SizeLabel = "512 GB",
            SerialNumber = "RESULT-COMPLETE"
        }, canSelect: true, onSelectionRequested: null);
        completed.Status = "Concluído";
        completed.Progress = 100d;
        var failed = new DeployTargetViewModel(new DiskInfo
        {
            Number = "3",
            Model = "NVMe com falha",
            SizeBytes = 512L * 1024 * 1024 * 1024,
            SizeLabel = "512 GB",
            SerialNumber = "RESULT-FAILED"
        }, canSelect: true, onSelectionRequested: null);
        failed.Status = "Falhou";
        failed.Progress = 72d;
        Assert(completed.Status == "Concluído" && completed.Progress == 100d
            && failed.Status == "Falhou" && failed.Progress == 72d,
            "cards devem aceitar e expor estados finais distintos");

        var completedAt = new DateTimeOffset(2026, 8, 31, 18, 30, 0, TimeSpan.Zero);
        // Applying a persistent result sets status, progress, detail and a fixed UTC completion
        // time, and the card must then expose a "last result" label.
        completed.ApplyPersistentResult("Concluído", 100d, "Restauração concluída com sucesso.", completedAt);
        Assert(completed.HasPersistentResult
            && completed.PersistentResultLabel.Contains("Último resultado", StringComparison.Ordinal)
            && completed.DisplayResultDetail == "Restauração concluída com sucesso.",
            "card deve expor o último resultado, detalhe e horário");

        // The language is global state, so it is saved here and put back after the English check
        // so that later tests see the language they started with.
        var previousLanguage = LocalizationService.CurrentLanguage;
        LocalizationService.Initialize("en-US");
        // RefreshLanguage must re-render both the label and the stored detail, so the Portuguese
        // detail saved earlier comes out in English.
        completed.RefreshLanguage();
        Assert(completed.PersistentResultLabel.Contains("Last result", StringComparison.Ordinal)
            && completed.PersistentResultLabel.Contains("Completed", StringComparison.Ordinal)
            && completed.DisplayResultDetail == "Restore completed successfully.",
            "resultado persistente do card deve ficar integralmente em inglês");
        LocalizationService.Initialize(previousLanguage);
        // The second refresh brings the card's text back in line with the restored language.
        completed.RefreshLanguage();

        // The store lives under the test root, so results from this run cannot mix with the real
        // application's results.
        var resultRoot = new AppPaths(Path.Combine(root, "deploy-results"));
        var store = new DeployTargetResultStore(resultRoot);
        store.Save(new DeployTargetResultRecord
        {
            DiskIdentity = completed.Disk.PersistentResultIdentity,
            DiskNumber = completed.Disk.Number,
            DiskModel = completed.Disk.Model,
            Status = completed.Status,
            Progress = completed.Progress,
            Detail = completed.ResultDetail,
            CompletedAtUtc = completedAt
        });
        // A second store instance over the same root stands for a program restart. The record must
        // be found by the same identity and come back with every field equal to what was saved.
        var restored = new DeployTargetResultStore(resultRoot).Find(completed.Disk.PersistentResultIdentity);
        Assert(restored is not null
            && restored.Status == "Concluído" && restored.Progress == 100d
            && restored.Detail == "Restauração concluída com sucesso."
            && restored.CompletedAtUtc == completedAt,
            "resultado final do card deve sobreviver ao reinício do programa");
        return Task.CompletedTask;
    }

    private static Task UserProtectedDiskIsSourceOnly(string _)
    {
        // isUserProtected overrides canSelect: true, so user protection wins over the caller's
        // flag.
        var target = new DeployTargetViewModel(new DiskInfo
        {
            Number = "4",
            Model = "Destino protegido pelo usuário",
            SizeBytes = 256L * 1024L * 1024L * 1024L,
            SizeLabel = "256 GB",
            BusType = "USB"
        }, canSelect: true, onSelectionRequested: null, isUserProtected: true);

        Assert(!target.CanSelect, "disco protegido pelo usuário não pode ser selecionado como destino");
        Assert(!target.IsSelected, "disco protegido pelo usuário não deve nascer selecionado no restore");
        // The footnote is matched case-insensitively, so only the wording "somente origem" counts,
        // not its capitalisation.
        Assert(target.SelectionFootnote.Contains("somente origem", StringComparison.OrdinalIgnoreCase),
            "card deve explicar que o disco protegido ainda pode ser usado como origem");
        return Task.CompletedTask;
    }

    private static Task OfflineDeployTargetCanBeSelected(string _)
    {
        // Both transitional statuses, each combined with IsReadOnly, must be handled the same way,
        // as unconfirmed inventory.
        foreach (var startupOperationalStatus in new[] { "Detected", "WMIOnly" })
        {
            var startupPending = new DiskInfo
            {
                Number = "7",
                Model = "Destino em análise",
                SizeBytes = 128L * 1024L * 1024L * 1024L,
                OperationalStatus = startupOperationalStatus,
                IsReadOnly = true
            };
            var provisional = new DeployTargetViewModel(startupPending, canSelect: true,
                onSelectionRequested: null, isUserProtected: false);
            // canSelect: true is passed, yet the card, the selection and the static restore-target
            // check must all refuse this disk.
            Assert(!provisional.CanSelect && !provisional.IsSelected
                && !MainViewModel.CanUseAsRestoreTarget(startupPending),
                "inventário ainda não confirmado pelo Storage deve bloquear seleção e início");
            // The disk's picker label and the card footnote must both say the disk is being
            // checked, not that it is protected.
            Assert(provisional.SelectionFootnote.Contains("Verificando disco", StringComparison.Ordinal)
                && startupPending.PickerStatusLabel.Contains("Verificando disco", StringComparison.Ordinal),
                "estado transitório deve informar análise em vez de proteção confirmada");
        }

        var disk = new DiskInfo
        {
            Number = "7",
            Model = "Destino offline",
            SizeBytes = 128L * 1024L * 1024L * 1024L,
            SizeLabel = "128 GB",
            BusType = "USB",
            IsOffline = true,
            SmartLifeRemainingPercent = 87
        };
        // canSelect: false is passed, yet CanSelect must be true, so the card works out whether it
        // can be selected from the disk's own state and not only from this argument.
        var target = new DeployTargetViewModel(disk, canSelect: false, onSelectionRequested: null, isUserProtected: false);
        Assert(target.CanSelect, "disco offline com capacidade conhecida deve ser selecionável no restore");
        // Setting IsSelected with no callback must stick, which shows the card itself does not
        // turn offline disks away.
        target.IsSelected = true;
        Assert(target.IsSelected, "seleção do disco offline foi recusada pelo card de restauração");
        Assert(target.SelectionFootnote.Contains("Offline", StringComparison.Ordinal)
            && target.SelectionFootnote.Contains("disponível", StringComparison.OrdinalIgnoreCase),
            "card deve explicar que o disco offline continua disponível para restauração");
        // The main health label shows "Offline" instead of a label that would look unavailable,
        // while the life percentage from SMART still shows as "Vida: 87%".
        AssertEqual("Offline", target.SmartHealthStatusLabel,
            "status principal do card offline não deve parecer indisponível para restauração");
        AssertEqual("Vida: 87%", target.SmartHealthPercentLabel,
            "vida obtida pelo probe direto deve continuar visível no disco offline");

        // Read-only alone, with no transitional status, stays selectable; the test message
        // explains this as protection the restore preparation can lift.
        var readOnlyTarget = new DeployTargetViewModel(new DiskInfo
        {
            Number = "8",
            Model = "Destino somente leitura",
            SizeBytes = 128L * 1024L * 1024L * 1024L,
            IsReadOnly = true
        }, canSelect: false, onSelectionRequested: null, isUserProtected: false);
        Assert(readOnlyTarget.CanSelect, "proteção lógica de escrita/BitLocker deve ser removível durante a preparação do restore");

        // The same read-only flag combined with WMIOnly is blocked, so it is the unconfirmed
        // inventory status that decides, not the read-only flag.
        var fallbackTarget = new DeployTargetViewModel(new DiskInfo
        {
            Number = "9",
            Model = "Inventário incompleto",
            SizeBytes = 128L * 1024L * 1024L * 1024L,
            IsReadOnly = true,
            OperationalStatus = "WMIOnly"
        }, canSelect: false, onSelectionRequested: null, isUserProtected: false);
        Assert(!fallbackTarget.CanSelect, "fallback WMI sem confirmação do Storage deve continuar bloqueado por segurança");
        return Task.CompletedTask;
    }

    private static Task OfflineDisksGoOnlineAtStartup(string _)
    {
        // The checks are text checks on the generated script: it may act only on offline disks,
        // must skip boot and system disks, and must bring each one online with Set-Disk.
        var script = WindowsDiskOnlineService.BuildOnlineScript();
        Assert(script.Contains("Where-Object { $_.IsOffline }", StringComparison.Ordinal),
            "rotina de startup deve atuar somente em discos offline");
        Assert(script.Contains("$disk.IsBoot -or $disk.IsSystem", StringComparison.Ordinal),
            "rotina de startup deve preservar discos de boot e sistema");
        Assert(script.Contains("Set-Disk -Number $disk.Number -IsOffline $false", StringComparison.Ordinal),
            "rotina de startup não contém a ativação do disco offline");
        // The startup script must not clear, format or lift write protection on any disk.
        Assert(!script.Contains("Clear-Disk", StringComparison.Ordinal)
            && !script.Contains("Format-", StringComparison.Ordinal)
            && !script.Contains("-IsReadOnly $false", StringComparison.Ordinal),
            "ativação no startup não deve limpar, formatar ou remover proteção de escrita");
        // The adapter source must not call the source-online routine with these exact arguments,
        // so an offline source disk is read as it is.
        var adapterSource = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "LorvimexEngineAdapter.cs")));
        Assert(!adapterSource.Contains("BringSelectedSourceOnlineAsync(source, cancellationToken)",
                StringComparison.Ordinal),
            "backup RAW de origem offline não deve reenumerar o PhysicalDrive antes da leitura");
        var resolverSource = File.ReadAllText(FindRepositoryFile(
            Path.Combine("Services", "WindowsPhysicalDiskIdentityResolver.cs")));
        // Backup has to resolve its source through the identity resolver, which checks the PnP
        // identity and the capacity under a 30-second timeout and never uses Set-Disk; the
        // 8-second native fast path belongs to the separate timeout constant.
        Assert(adapterSource.Contains("WindowsPhysicalDiskIdentityResolver.ResolveForReadAsync", StringComparison.Ordinal)
            && resolverSource.Contains("WindowsNativeDiskInventory.MatchesCurrentPhysicalDisk", StringComparison.Ordinal)
            && resolverSource.Contains("PNPDeviceID -ieq $expectedPnp", StringComparison.Ordinal)
            && resolverSource.Contains("A capacidade da origem mudou", StringComparison.Ordinal)
            && resolverSource.Contains("StandardResolveTimeout = TimeSpan.FromSeconds(30)", StringComparison.Ordinal)
            && adapterSource.Contains("preferNativeFastPath: true", StringComparison.Ordinal)
            && resolverSource.Contains("FastResolveTimeout = TimeSpan.FromSeconds(8)", StringComparison.Ordinal)
            && !resolverSource.Contains("Set-Disk", StringComparison.Ordinal),
            "backup deve manter sua resolução anterior e somente o clone deve habilitar o caminho nativo rápido");

        // The three entries have statuses Online, Protected and Failed. Detected counts every
        // entry (3), and each status bucket counts one.
        var summary = WindowsDiskOnlineService.ParseSummary("""
{"Results":[{"Number":2,"Status":"Online","Error":""},{"Number":0,"Status":"Protected","Error":""},{"Number":4,"Status":"Failed","Error":"negado"}]}
""");
        AssertEqual(3, summary.Detected, "resumo deve contar todos os discos offline encontrados");
        AssertEqual(1, summary.Onlined, "resumo deve contar discos colocados online");
        AssertEqual(1, summary.Protected, "resumo deve contar discos protegidos");
        AssertEqual(1, summary.Failed, "resumo deve contar falhas individuais");

        var mainViewModelSource = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        // The initial inventory method is sliced from its signature to the next public method and
        // must refresh with the lifetime token without bringing disks online.
        var startupMethodStart = mainViewModelSource.IndexOf("private async Task RefreshInitialDisksAsync()", StringComparison.Ordinal);
        var startupMethodEnd = mainViewModelSource.IndexOf("public void NotifyDiskTopologyChanged(", startupMethodStart, StringComparison.Ordinal);
        Assert(startupMethodStart >= 0 && startupMethodEnd > startupMethodStart, "rotina de inventário inicial não foi encontrada");
        var startupMethodSource = mainViewModelSource[startupMethodStart..startupMethodEnd];
        Assert(startupMethodSource.IndexOf("await RefreshDisksAsync(", StringComparison.Ordinal) >= 0
            && startupMethodSource.Contains("cancellationToken: _lifetimeCts.Token", StringComparison.Ordinal)
            && !startupMethodSource.Contains("BringOfflineDisksOnlineAsync", StringComparison.Ordinal)
            && !startupMethodSource.Contains("-IsOffline $false", StringComparison.Ordinal),
            "startup deve listar discos sem colocar clones offline online automaticamente");
        // The hot-plug refresh must run a topology-only check and must not force a hardware scan;
        // the test message explains this as avoiding new PnP notifications.
        var topologyMethodStart = mainViewModelSource.IndexOf("private async Task RefreshAfterTopologyChangeAsync", StringComparison.Ordinal);
        var topologyMethodEnd = mainViewModelSource.IndexOf("public void StopDiskMonitoring()", topologyMethodStart, StringComparison.Ordinal);
        var topologyMethodSource = mainViewModelSource[topologyMethodStart..topologyMethodEnd];
        Assert(topologyMethodSource.Contains("topologyCheckOnly: true", StringComparison.Ordinal)
            && !topologyMethodSource.Contains("forceHardwareScan: true", StringComparison.Ordinal),
            "hot-plug deve consultar o inventário sem provocar novas notificações PnP");

        // The two units share the same third argument and differ only by number, so the comparison
        // cannot rely on that value alone to tell them apart.
        var units = new[]
        {
            CreateUsbDiskInfo("1", null, "USB-DUPLICADO", false),
            CreateUsbDiskInfo("2", null, "USB-DUPLICADO", false)
        };
        // Only the second argument changes here, from null to 92 and 84, and the comparison must
        // still report the same topology.
        Assert(MainViewModel.HasSameDiskTopology(units,
                new[]
                {
                    CreateUsbDiskInfo("1", 92, "USB-DUPLICADO", false),
                    CreateUsbDiskInfo("2", 84, "USB-DUPLICADO", false)
                }),
            "a mesma topologia deve manter o SMART exibido durante notificações repetidas");
        // Each case changes one thing: a disk removed, a disk renumbered, the third argument
        // changed, or the final flag set. Every one must count as a new topology.
        Assert(!MainViewModel.HasSameDiskTopology(units, new[] { CreateUsbDiskInfo("1", null, "USB-DUPLICADO", false) })
            && !MainViewModel.HasSameDiskTopology(units,
                new[] { CreateUsbDiskInfo("1", null, "USB-DUPLICADO", false), CreateUsbDiskInfo("3", null, "USB-DUPLICADO", false) })
            && !MainViewModel.HasSameDiskTopology(units,
                new[] { CreateUsbDiskInfo("1", null, "USB-DUPLICADO", false), CreateUsbDiskInfo("2", null, "OTHER", false) })
            && !MainViewModel.HasSameDiskTopology(units,
                new[] { CreateUsbDiskInfo("1", null, "USB-DUPLICADO", false), CreateUsbDiskInfo("2", null, "USB-DUPLICADO", true) }),
            "remoção, renumeração, troca de mídia e mudança de proteção devem atualizar o inventário");
        return Task.CompletedTask;
    }

    private static Task DeployTargetSelectionLimit(string _)
    {
        // The callback allows a change when the card is already selected, which covers
        // deselection, or when fewer than four cards are selected. The list is captured and
        // counted when a request is made.
        var targets = new List<DeployTargetViewModel>();
        for (var index = 0; index < 5; index++)
        {
            targets.Add(new DeployTargetViewModel(new DiskInfo
            {
                Number = (index + 1).ToString(),
                Model = $"Destino {index + 1}",
                SizeBytes = 64L * 1024L * 1024L * 1024L,
                SizeLabel = "64 GB",
                BusType = index % 2 == 0 ? "USB" : "NVMe"
            }, canSelect: false, onSelectionRequested: candidate => candidate.IsSelected || targets.Count(target => target.IsSelected) < 4));
        }
        foreach (var target in targets.Take(4))
        {
            target.IsSelected = true;
        }
        // With four cards selected the count is 4, and 4 < 4 is false, so the fifth request is
        // turned down.
        targets[4].IsSelected = true;
        Assert(!targets[4].IsSelected, "o quinto destino não pode ultrapassar o limite de quatro");
        // Deselecting passes through the first clause of the callback, which leaves three cards
        // selected.
        targets[0].IsSelected = false;
        // Now 3 < 4, so the fifth card is accepted.
        targets[4].IsSelected = true;
        Assert(targets[4].IsSelected, "um novo destino deve poder entrar após liberar uma vaga");
        return Task.CompletedTask;
    }

    private static Task DiskPulseAndHardwareRescan(string _)
    {
        // The checks read positions in the script text: bringing the disk online must come before
        // Clear-Disk, and the last "-IsOffline $true" must come after it. The sequence also has to
        // run without a $wasOffline branch or a one-second sleep.
        var script = WindowsPhysicalDiskPreparer.BuildPrepareScript(7, string.Empty, 0L);
        var onlineBeforeClean = script.IndexOf("-IsOffline $false", StringComparison.Ordinal);
        var clean = script.IndexOf("Clear-Disk -Number $diskNumber", StringComparison.Ordinal);
        var restoreOffline = script.LastIndexOf("-IsOffline $true", StringComparison.Ordinal);
        Assert(onlineBeforeClean >= 0 && clean > onlineBeforeClean && restoreOffline > clean
            && !script.Contains("if ($wasOffline) {", StringComparison.Ordinal)
            && !script.Contains("Start-Sleep -Seconds 1", StringComparison.Ordinal),
            "destino inicialmente offline deve ficar online, receber Clean e voltar a offline para escrita RAW");
        // Preparation must still refuse boot and system disks.
        Assert(script.Contains("$disk.IsBoot -or $disk.IsSystem", StringComparison.Ordinal),
            "preparação deve continuar bloqueando disco de boot/sistema");
        var inventoryService = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "DiskInventoryService.cs")));
        var rescan = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "WindowsDiskRescanService.cs")));
        // The disk refresh must combine PnP re-enumeration, Update-Disk on each disk and a refresh
        // of the host storage cache.
        Assert(inventoryService.Contains("ReenumerateStorageTreeAsync", StringComparison.Ordinal)
            && inventoryService.Contains("Update-Disk -Number $_.Number", StringComparison.Ordinal)
            && inventoryService.Contains("Update-HostStorageCache", StringComparison.Ordinal),
            "botão Atualizar discos deve combinar rescan PnP, Update-Disk e cache de Storage");
        // Re-enumeration goes through the CM_Reenumerate_DevNode call in cfgmgr32.dll.
        Assert(rescan.Contains("CM_Reenumerate_DevNode", StringComparison.Ordinal)
            && rescan.Contains("cfgmgr32.dll", StringComparison.Ordinal),
            "rescan deve usar o Configuration Manager nativo sem serviço residente");
        return Task.CompletedTask;
    }

    private static Task NativeInventoryFallbackContract(string _)
    {
        // The raw bus codes 7 and 17 must come out as "USB" and "NVMe" in the native fallback.
        AssertEqual("USB", WindowsNativeDiskInventory.ConvertBusType(7), "fallback nativo deve preservar barramento USB");
        AssertEqual("NVMe", WindowsNativeDiskInventory.ConvertBusType(17), "fallback nativo deve preservar barramento NVMe");
        // These cases pin the truth table: only both flags false with disk 0 asks for protection.
        // Setting either flag, or moving to disk 1, clears it.
        Assert(WindowsNativeDiskInventory.ShouldProtectUnmappedSystemDisk(false, false, 0),
            "Windows instalado sem mapeamento deve manter o disco 0 protegido");
        Assert(!WindowsNativeDiskInventory.ShouldProtectUnmappedSystemDisk(true, false, 0),
            "WinPE em RAM não deve atribuir a proteção do X: ao disco físico 0");
        Assert(!WindowsNativeDiskInventory.ShouldProtectUnmappedSystemDisk(false, true, 0)
            && !WindowsNativeDiskInventory.ShouldProtectUnmappedSystemDisk(false, false, 1),
            "O fallback não deve inventar proteção quando há mapeamento ou para outros discos");
        var inventorySource = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "DiskInventoryService.cs")));
        var nativeInventorySource = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "WindowsNativeDiskInventory.cs")));
        // Order is checked by position in the text: the native listing must appear before the
        // PowerShell inventory script runner.
        var nativeIndex = inventorySource.IndexOf("WindowsNativeDiskInventory.ListBasicDisksAsync", StringComparison.Ordinal);
        var powerShellIndex = inventorySource.IndexOf("RunInventoryScriptAsync", StringComparison.Ordinal);
        Assert(nativeIndex >= 0 && powerShellIndex > nativeIndex,
            "inventário nativo deve executar antes do fallback PowerShell/WMI");
        // "attributes?.ReadOnly ?? true" makes a disk whose attributes could not be read count as
        // read-only. Disks known only through WMI are marked WMIOnly, which the selection tests
        // above then block.
        Assert(nativeInventorySource.Contains("IoctlVolumeGetVolumeDiskExtents", StringComparison.Ordinal)
            && nativeInventorySource.Contains("!protectionMappingAvailable && number == 0", StringComparison.Ordinal)
            && nativeInventorySource.Contains("QueryDiskAttributes(handle)", StringComparison.Ordinal)
            && nativeInventorySource.Contains("attributes?.ReadOnly ?? true", StringComparison.Ordinal)
            && inventorySource.Contains("OperationalStatus = 'WMIOnly'", StringComparison.Ordinal),
            "inventário nativo deve consultar atributos e manter fallback conservador sem confirmação");
        return Task.CompletedTask;
    }
}
