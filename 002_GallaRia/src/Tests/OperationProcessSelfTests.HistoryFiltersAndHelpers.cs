/*
 * Checks backup history filtering, history card width math, clone target eligibility and clone
 * engine options, and also reads the repository's XAML and C# sources as plain text to confirm
 * that specific bindings, styles and engine wiring are present or absent. Each test returns an
 * already completed Task and reports failure only by throwing InvalidOperationException through
 * Assert or AssertEqual. The shared helpers find source files by walking up to the project marker.
 * They also build deterministic progress reports, byte patterns, disk descriptions and health
 * inputs, hash files, and record calls made on test doubles.
 */
using System.Security.Cryptography;
using GallaRia.Controls;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.ViewModels;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Combines logic checks on ShouldIncludeHistoryItem and CalculateItemWidth with ordinal text
    /// searches over MainWindow.xaml, its code-behind, MainViewModel.cs and ApplicationSettings.cs.
    /// Because the markup checks match exact strings, reformatting an attribute, such as adding
    /// spaces or reordering a binding, fails the test even when the behavior is unchanged.
    /// </summary>
    static Task HistoryFiltersAndViewModes(string c)
    {
        // A fixed reference time is passed as the last argument of every filter call, so age-based
        // filtering gives the same result no matter when the test runs.
        var now = new DateTime(2026, 9, 10, 12, 0, 0, DateTimeKind.Local);
        // This item is 2 days old, has a nonzero duration, a synced path status and an attached
        // plan, so it should pass every filter that is applied to it.
        var recent = new HistoryItemViewModel(
            new HistoryItem
            {
                Name = "Notebook Azul",
                ArchivePath = @"C:\Imagens\notebook-azul.brdx",
                CreatedAt = now.AddDays(-2),
                DurationMilliseconds = 95000
            },
            Models.PathStatus.Synced(),
            new BackupAutomationPlan
            {
                Id = "recent-scheduled",
                Name = "Notebook Azul",
                State = BackupAutomationState.Active,
                Enabled = true
            });
        // This item is 45 days old, has zero duration, a missing path and no plan, so each filter
        // below has exactly one reason to reject it.
        var old = new HistoryItemViewModel(
            new HistoryItem
            {
                Name = "Servidor antigo",
                ArchivePath = @"D:\Arquivo\servidor-antigo.brdx",
                CreatedAt = now.AddDays(-45),
                DurationMilliseconds = 0
            },
            Models.PathStatus.Missing(),
            null);

        // The lowercase query "notebook" must match this item, whose name and archive path both
        // contain the word, while the "Sincronizados" filter checks its Synced status.
        Assert(MainViewModel.ShouldIncludeHistoryItem(
            recent, "notebook", "Sincronizados", false, false, false, now),
            "busca e filtro principal devem operar sobre o mesmo item real");
        Assert(!MainViewModel.ShouldIncludeHistoryItem(
            old, "notebook", "Todos os backups", false, false, false, now),
            "a busca não deve deixar passar itens sem correspondência");
        Assert(MainViewModel.ShouldIncludeHistoryItem(
            old, "", "Arquivos ausentes", false, false, false, now),
            "filtro de arquivo ausente deve usar o estado real do item");
        // The second of the three flags turns on the recent filter, and the 45-day-old item falls
        // outside the thirty-day window named in the message.
        Assert(!MainViewModel.ShouldIncludeHistoryItem(
            old, "", "Todos os backups", false, true, false, now),
            "filtro recente deve excluir itens anteriores a trinta dias");
        // The third flag turns on the duration filter, which has to reject an item whose
        // DurationMilliseconds is 0.
        Assert(!MainViewModel.ShouldIncludeHistoryItem(
            old, "", "Todos os backups", false, false, true, now),
            "filtro de duração deve excluir itens sem duração registrada");

        // With 5 visible items and 16 px spacing there are 4 gaps, and 4 × 16 = 64, so five item
        // widths plus 64 must equal the full 1500 px.
        var itemWidth = FixedVisibleItemsPanel.CalculateItemWidth(1500d, 5, 16d, 210d);
        AssertEqual(1500d, itemWidth * 5d + 64d,
            "cinco cards completos devem preencher exatamente a largura visível");
        // A sixth card would start after 5 widths plus 5 gaps (5 × 16 = 80), which must be beyond
        // 1500, so that no partly visible card appears.
        Assert(itemWidth * 5d + 80d > 1500d,
            "o sexto card deve começar depois da área visível, sem aparecer cortado");

        // XAML: dropdown, botão de opções avançadas, alternância de modo e
        // modelos de card/linha do tempo ficam no mesmo componente dark.
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        var settings = File.ReadAllText(FindRepositoryFile(Path.Combine("Models", "ApplicationSettings.cs")));
        Assert(xaml.Contains("ItemsSource=\"{Binding HistoryFilterOptions}\"", StringComparison.Ordinal)
            && xaml.Contains("SelectedItem=\"{Binding SelectedHistoryFilter", StringComparison.Ordinal)
            && xaml.Contains("Command=\"{Binding ToggleHistoryAdvancedFiltersCommand}\"", StringComparison.Ordinal)
            && xaml.Contains("IsOpen=\"{Binding IsHistoryAdvancedFiltersOpen", StringComparison.Ordinal)
            && xaml.Contains("StaysOpen=\"False\"", StringComparison.Ordinal)
            && xaml.Contains("Command=\"{Binding ToggleHistoryViewModeCommand}\"", StringComparison.Ordinal)
            && xaml.Contains("x:Key=\"DarkHistoryListTemplate\"", StringComparison.Ordinal)
            && xaml.Contains("controls:FixedVisibleItemsPanel", StringComparison.Ordinal),
            "histórico escuro deve ligar dropdown, filtros avançados, alternância e cinco cards ao view model");
        // Checks an exact margin, requires exactly one occurrence of the gradient stop color, and
        // rejects two specific stroke colors; changing any of these literals in the markup breaks
        // this check.
        Assert(xaml.Contains("Margin=\"-4,207,-4,0\"", StringComparison.Ordinal)
            && CountOccurrences(xaml, "GradientStop Color=\"#FF3E83FF\"") == 1
            && !xaml.Contains("Stroke=\"#3C355487\"", StringComparison.Ordinal)
            && !xaml.Contains("Stroke=\"#2E355487\"", StringComparison.Ordinal),
            "linha do tempo deve usar um degradê único e o menu não deve desenhar contornos internos");
        var widthSensitiveCode = File.ReadAllText(FindRepositoryFile("MainWindow.xaml.cs"));
        // The code-behind must pass IsDarkLiquidTheme alone, not combined with a Maximized window
        // check, so that the width-filling behavior also applies to non-maximized windows.
        Assert(widthSensitiveCode.Contains("_viewModel.IsDarkLiquidTheme);", StringComparison.Ordinal)
            && !widthSensitiveCode.Contains(
                "_viewModel.IsDarkLiquidTheme && WindowState == WindowState.Maximized",
                StringComparison.Ordinal),
            "modo escuro deve preencher a largura também quando a janela não está maximizada");
        // These text checks tie the filter delegate, the timeline visibility, the view-mode
        // assignment and the persisted settings property together, so that all views use one
        // filtered collection.
        Assert(viewModel.Contains("HistoryView.Filter = FilterHistoryItem", StringComparison.Ordinal)
            && viewModel.Contains("HistoryTimelineVisibility", StringComparison.Ordinal)
            && viewModel.Contains("HistoryViewMode = HistoryViewMode", StringComparison.Ordinal)
            && settings.Contains("HistoryViewMode", StringComparison.Ordinal),
            "cards, lista e linha do tempo devem compartilhar a coleção filtrada e persistir a visualização");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the main window, the shared selector, the view model and two engine sources as text,
    /// then asserts on required and forbidden substrings, plus one default value of
    /// DiskCloneOptions.
    /// </summary>
    static Task SharedResizeSelectorSource(string c)
    {
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var selector = File.ReadAllText(FindRepositoryFile(
            Path.Combine("Controls", "ResizeModeSelector.xaml")));
        var mainViewModel = File.ReadAllText(FindRepositoryFile(
            Path.Combine("ViewModels", "MainViewModel.cs")));
        var diskImageEngine = File.ReadAllText(FindRepositoryFile(
            Path.Combine("Services", "DiskImageEngine.cs")));
        var physicalEngine = File.ReadAllText(FindRepositoryFile(
            Path.Combine("Services", "LorvimexEngineAdapter.cs")));

        // Exactly two instances are required, so adding a third use of the selector or removing
        // one fails this check.
        AssertEqual(2, CountOccurrences(
            xaml,
            "<controls:ResizeModeSelector"),
            "o seletor compartilhado deve ser usado uma vez na tela de clone e uma vez nas opções avançadas do restore");
        Assert(xaml.Contains(
            "KeepOriginal=\"{Binding CloneKeepOriginal",
            StringComparison.Ordinal) && xaml.Contains(
            "KeepOriginal=\"{Binding RestoreKeepOriginal",
            StringComparison.Ordinal),
            "clone e restore devem apontar para estados próprios no mesmo componente compartilhado");
        Assert(xaml.Contains(
            "IsChecked=\"{Binding VerifyCloneAfterCompletion",
            StringComparison.Ordinal) && xaml.Contains(
            "Text=\"{Binding CloneVerificationDescription}\"",
            StringComparison.Ordinal) && xaml.Contains(
            "Text=\"{Binding CloneVerificationSummary}\"",
            StringComparison.Ordinal),
            "clonagem deve oferecer modo rápido e mostrar a escolha de verificação antes de apagar o destino");
        // A freshly constructed DiskCloneOptions must default to no verification, which matches
        // the quick mode offered in the UI.
        Assert(!new DiskCloneOptions().VerifyAfterCompletion,
            "clonagem deve iniciar em modo rápido, alinhada à restauração padrão");
        Assert(selector.Contains("Text=\"Modo de dimensionamento\"",
            StringComparison.Ordinal) && selector.Contains("Text=\"Deixar espaço livre\"",
            StringComparison.Ordinal) && selector.Contains("PreviewTextInput=\"AllowDecimalNumberInput\"",
            StringComparison.Ordinal),
            "o seletor compartilhado deve manter os três modos e a validação do campo de espaço livre");
        // A fixed GroupName would place every selector instance's radio buttons into one group, so
        // selecting a mode in clone would clear the choice in restore; the markup must therefore
        // not contain one.
        Assert(!selector.Contains("GroupName=", StringComparison.Ordinal),
            "instâncias diferentes do seletor não devem competir pelo mesmo grupo global de radio buttons");
        Assert(!xaml.Contains(
            "Text=\"Verificação ao concluir\"",
            StringComparison.Ordinal),
            "o resumo lateral do restore não deve voltar a exibir o bloco duplicado de verificação");
        Assert(!xaml.Contains(
            "O processo não altera o backup original",
            StringComparison.Ordinal),
            "o rodapé removido do resumo de restauração não deve reaparecer");
        Assert(mainViewModel.Contains("new DiskCloneOptions", StringComparison.Ordinal)
            && mainViewModel.Contains(
                "keepOfflineAfterSuccess: batchTargetCount > 1",
                StringComparison.Ordinal)
            && diskImageEngine.Contains("$preserveOriginalSizes", StringComparison.Ordinal)
            && diskImageEngine.Contains("$reservedFreeBytes", StringComparison.Ordinal)
            && diskImageEngine.Contains(
                "WindowsRestoreLayoutService.ApplyAsync",
                StringComparison.Ordinal),
            "opções avançadas e política offline do lote devem chegar também ao motor .brudimg legado");
        // Looks for the pattern that records only the first layout failure and for the message
        // that says one target failed, so that a failure on one disk in a batch does not stop the
        // others.
        Assert(physicalEngine.Contains(
            "firstLayoutFailure ??= ex",
            StringComparison.Ordinal) && physicalEngine.Contains(
            "falhou sem afetar os demais destinos",
            StringComparison.Ordinal),
            "falha de reenumeração em um destino não pode impedir a finalização dos demais discos do lote");

        const string refreshMarker = "AutomationProperties.Name=\"Atualizar discos\"";
        // The accessible name is used as an anchor because the button has no visible text to
        // search for.
        var refreshIndex = xaml.IndexOf(refreshMarker, StringComparison.Ordinal);
        Assert(refreshIndex >= 0,
            "o botão de atualizar discos do restore deve manter nome acessível");
        // Takes a window of up to 700 characters that starts 350 characters before the marker,
        // clamped to the string bounds; for a marker at index 100 the window starts at 0. This
        // window is assumed to cover the button's own attributes.
        var refreshButton = xaml.Substring(
            Math.Max(0, refreshIndex - 350),
            Math.Min(700, xaml.Length - Math.Max(0, refreshIndex - 350)));
        Assert(refreshButton.Contains("Content=\"&#xE895;\"", StringComparison.Ordinal)
            && !refreshButton.Contains("Text=\"Atualizar", StringComparison.Ordinal),
            "o botão de atualizar discos do restore deve ficar icon-only, sem texto visível");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks which disks are accepted as clone targets, how BuildCloneOptions applies the reserve
    /// for each layout mode, and the bus-specific tuning chosen by CreateFastCloneOptions.
    /// </summary>
    static Task CloneTargetSelectionAndAdvancedOptions(string c)
    {
        // The leading 512L makes the whole product long arithmetic (512 GiB), so it cannot
        // overflow int. Being offline alone must not exclude a disk.
        Assert(MainViewModel.CanUseAsCloneTarget(new DiskInfo
        {
            Number = "4",
            SizeBytes = 512L * 1024 * 1024 * 1024,
            IsOffline = true
        }), "disco offline deve aparecer como destino do clone");
        Assert(!MainViewModel.CanUseAsCloneTarget(new DiskInfo
        {
            Number = "0",
            SizeBytes = 512L * 1024 * 1024 * 1024,
            IsSystem = true
        }), "disco do sistema não pode ser destino do clone");
        Assert(!MainViewModel.CanUseAsCloneTarget(new DiskInfo
        {
            Number = "5",
            SizeBytes = 512L * 1024 * 1024 * 1024,
            IsReadOnly = true
        }), "disco somente leitura não pode ser destino do clone");
        // With no SizeBytes set the capacity keeps its default value, which must count as unknown
        // and be rejected.
        Assert(!MainViewModel.CanUseAsCloneTarget(new DiskInfo
        {
            Number = "6"
        }), "disco sem capacidade conhecida não pode ser destino do clone");

        // Each call passes the same 32-byte reserve; only LeaveFreeSpace should keep it, and the
        // other two modes must reduce it to 0.
        var matchSize = MainViewModel.BuildCloneOptions(
            CloneLayoutMode.KeepOriginal,
            32L,
            verifyAfterCompletion: true);
        AssertEqual(CloneLayoutMode.KeepOriginal, matchSize.LayoutMode,
            "manter tamanho original deve chegar às opções do motor");
        AssertEqual(0L, matchSize.ReservedFreeSpaceBytes,
            "reserva deve ser ignorada no modo de tamanho original");
        Assert(matchSize.VerifyAfterCompletion,
            "verificação avançada deve chegar às opções do motor");

        var used = MainViewModel.BuildCloneOptions(
            CloneLayoutMode.UseAllTarget,
            32L,
            verifyAfterCompletion: false);
        AssertEqual(CloneLayoutMode.UseAllTarget, used.LayoutMode,
            "usar todo o destino deve chegar às opções do motor");
        AssertEqual(0L, used.ReservedFreeSpaceBytes,
            "reserva deve ser ignorada ao usar todo o destino");

        var reserved = MainViewModel.BuildCloneOptions(
            CloneLayoutMode.LeaveFreeSpace,
            32L,
            verifyAfterCompletion: false);
        AssertEqual(CloneLayoutMode.LeaveFreeSpace, reserved.LayoutMode,
            "deixar espaço livre deve chegar às opções do motor");
        AssertEqual(32L, reserved.ReservedFreeSpaceBytes,
            "reserva configurada deve chegar às opções do motor");

        // For a USB source and target, the options must disable direct I/O and use 8 MiB chunks, a
        // pipeline depth of 6 and a single write queue.
        var usbClone = LorvimexEngineAdapter.CreateFastCloneOptions(
            new DiskInfo { BusType = "USB", Model = "SATA USB" },
            new DiskInfo { BusType = "USB", Model = "SATA USB" },
            "PhysicalDrive4",
            verifyAfterCompletion: true);
        Assert(usbClone.UseUsbBusScheduler
            && !usbClone.UseDirectIo
            && usbClone.ChunkSizeBytes == 8 * 1024 * 1024
            && usbClone.PipelineDepth == 6
            && usbClone.WriteQueueDepth == 1,
            "clone USB deve usar pipeline rápido sem I/O direto incompatível com docks");

        // For an NVMe pair, the options must enable direct I/O and use 16 MiB chunks, a pipeline
        // depth of 8 and 4 write queues, and the false verification flag must be passed through
        // unchanged.
        var nvmeClone = LorvimexEngineAdapter.CreateFastCloneOptions(
            new DiskInfo { BusType = "NVMe", Model = "NVMe origem" },
            new DiskInfo { BusType = "NVMe", Model = "NVMe destino" },
            "PhysicalDrive5",
            verifyAfterCompletion: false);
        Assert(nvmeClone.UseDirectIo
            && nvmeClone.ChunkSizeBytes == 16 * 1024 * 1024
            && nvmeClone.PipelineDepth == 8
            && nvmeClone.WriteQueueDepth == 4
            && !nvmeClone.VerifyAfterCompletion,
            "clone NVMe deve usar chunk, pipeline e fila de gravação de alto desempenho");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Walks up from the application base directory to the first folder that contains the project
    /// marker, then resolves the relative path there. If that folder does not have the file, the
    /// search stops instead of checking higher folders, and a FileNotFoundException names the
    /// missing path.
    /// </summary>
    static string FindRepositoryFile(string relativePath)
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory);
            directory is not null;
            directory = directory.Parent)
        {
            var marker = Path.Combine(directory.FullName, "Lorvimex.CloneMaster.11.csproj");
            if (!File.Exists(marker))
            {
                continue;
            }

            var path = Path.Combine(directory.FullName, relativePath);
            if (!File.Exists(path))
            {
                break;
            }

            return path;
        }

        throw new FileNotFoundException(
            $"Arquivo do repositório não encontrado: {relativePath}",
            relativePath);
    }

    /// <summary>
    /// Builds an OperationProcessViewModel with two no-op delegates and a null third argument, so
    /// tests can drive it without side effects.
    /// </summary>
    static OperationProcessViewModel NewViewModel() => new(
        static () => { },
        static () => { },
        null);

    /// <summary>
    /// Runs at most 360 steps of one-sixtieth of a second, which is 6 simulated seconds, and stops
    /// early once VisualProgress is within 0.0001 of OverallProgress. If it does not converge, the
    /// loop still ends after the step limit.
    /// </summary>
    static void AdvanceVisualToTarget(OperationProcessViewModel viewModel)
    {
        for (var attempt = 0; attempt < 360 &&
            Math.Abs(viewModel.OverallProgress - viewModel.VisualProgress) > 0.0001; attempt++)
        {
            viewModel.AdvanceAnimation(1d / 60d);
        }
    }

    /// <summary>
    /// Builds a progress report with a fixed rate of 12 MiB per second (12 &lt;&lt; 20) and 5
    /// seconds remaining, so only the stage, the percentage, the byte counts and the target differ
    /// between calls.
    /// </summary>
    static DiskImageProgress Progress(
        string stage,
        double percent,
        long bytes = 1,
        long total = 100,
        string? currentTarget = null) => new()
        {
            Stage = stage,
            Percent = percent,
            BytesProcessed = bytes,
            TotalBytes = total,
            BytesPerSecond = 12L << 20,
            EstimatedRemaining = TimeSpan.FromSeconds(5),
            CurrentTarget = currentTarget
        };

    /// <summary>
    /// Produces a repeatable, non-trivial byte sequence. Each value is taken modulo 251, so it
    /// stays within 0 to 250 and always fits in a byte; for example, index 100 gives (3100 + 1) %
    /// 251 = 89.
    /// </summary>
    static byte[] BuildPattern(int length)
    {
        var buffer = new byte[length];
        for (var index = 0; index < buffer.Length; index++)
        {
            buffer[index] = (byte)((index * 31 + (index / 97)) % 251);
        }

        return buffer;
    }

    /// <summary>
    /// Returns the file's SHA-256 digest as an uppercase hex string, which makes file contents easy
    /// to compare with string equality. The stream is disposed asynchronously when the method ends.
    /// </summary>
    static async Task<string> HashFile(string path)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream));
    }

    static void Assert(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Compares with the default equality comparer for T and puts both values into the exception
    /// message, so a failing check shows what differed.
    /// </summary>
    static void AssertEqual<T>(T expected, T actual, string message)
    {
        if (!EqualityComparer<T>.Default.Equals(expected, actual))
        {
            throw new InvalidOperationException(
                $"{message}. Esperado: {expected}; atual: {actual}.");
        }
    }

    /// <summary>
    /// Counts non-overlapping matches: after each hit the search resumes at the end of that match,
    /// so "aa" occurs twice in "aaaa", not three times.
    /// </summary>
    static int CountOccurrences(string source, string value)
    {
        var count = 0;
        var start = 0;
        while ((start = source.IndexOf(value, start, StringComparison.Ordinal)) >= 0)
        {
            count++;
            start += value.Length;
        }
        return count;
    }

    /// <summary>
    /// Any exception raised while deleting is swallowed, so cleanup can never turn a passing test
    /// into a failure.
    /// </summary>
    static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Falha de limpeza de temporário de teste não invalida o teste
        }
    }

    /// <summary>
    /// Every disk built without an explicit serial gets the same default serial, which lets tests
    /// create several USB disks that share an identifier. The size is a decimal 512 GB.
    /// </summary>
    internal static DiskInfo CreateUsbDiskInfo(
        string number,
        int? life = null,
        string serial = "USB-DUPLICADO",
        bool readOnly = false) => new()
        {
            Number = number,
            SerialNumber = serial,
            SizeBytes = 512_000_000_000L,
            BusType = "USB",
            IsReadOnly = readOnly,
            SmartLifeRemainingPercent = life
        };

    /// <summary>
    /// The classifier arrives through a ref to the holder struct, so the caller's instance is used
    /// without copying the struct. Only the availability, the NVMe kind and the two
    /// spare-percentage fields are set, leaving every other SMART field at its default.
    /// </summary>
    static DiskHealthResult ClassifyNvmeSpareHealth(
        int available,
        int? threshold,
        ref HealthClassifierHolder c) => c.classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable = true,
            Kind = SmartDiskKind.Nvme,
            AvailableSparePercent = available,
            AvailableSpareThresholdPercent = threshold
        });

    /// <summary>
    /// Sets only the three sector counters and leaves the disk kind at its default, so that the
    /// result depends on the sector counts alone.
    /// </summary>
    static DiskHealthResult ClassifySectorHealth(long reallocated, long pending, long uncorrectable, ref HealthClassifierHolder c) =>
        c.classifier.Classify(new SmartDiskData
        {
            IsSmartAvailable = true,
            ReallocatedSectorCount = reallocated,
            CurrentPendingSectorCount = pending,
            OfflineUncorrectableSectorCount = uncorrectable
        });

    // Progress<T> do .NET executa o callback em ThreadPool e pode ser
    // entregue fora de ordem. Para asserir a ordem dos eventos destes testes,
    // esta implementação executa o Report inline, no thread produtor, antes
    // do retorno — preserva a ordem cronológica das chamadas.
    sealed class InlineProgress<T> : IProgress<T>
    {
        readonly Action<T> reportAction;
        public InlineProgress(Action<T> report) => reportAction = report;
        public void Report(T value) => reportAction(value);
    }

    /// <summary>
    /// Counts each play and stop call so tests can assert how many sounds were triggered;
    /// IsAvailable always returns true, and Dispose does nothing.
    /// </summary>
    sealed class RecordingCompletionSoundPlayer : ICompletionSoundPlayer
    {
        public bool IsAvailable => true;
        public int SuccessPlayCount { get; private set; }
        public int ErrorPlayCount { get; private set; }
        public int StopCount { get; private set; }

        public void PlaySuccess() => SuccessPlayCount++;

        public void PlayError() => ErrorPlayCount++;

        public void Stop() => StopCount++;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Wraps the classifier in a struct so the two classify helpers can take it by ref.
    /// </summary>
    struct HealthClassifierHolder
    {
        public DiskHealthClassifier classifier;
    }
}
