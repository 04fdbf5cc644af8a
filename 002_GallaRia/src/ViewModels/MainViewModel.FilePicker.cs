/*
 * The file-browser part of the main view model: it lists a folder's subfolders, plus restore image
 * files when picking an image, and keeps back/forward stacks, breadcrumbs and the highlighted side
 * location in step with the current folder. Folder changes here go through
 * LoadFilePickerDirectory, which records history unless the back/forward path has set
 * _isNavigatingFilePickerHistory. Rename, move/copy and delete act on disk and then reload the
 * listing. Under WinPE a network share is connected on a worker thread before it is listed. The
 * rest starts file restores, disk restores and clones, each wrapped in
 * BeginOperation/EndOperation, with cancellation reported apart from failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using GallaRia.Models;
using GallaRia.Services;
using Forms = System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    public async Task ConnectWinPeNetworkShareAsync(string password)
    {
        // Does nothing outside WinPE or while a connect is running. The flag is set below, before
        // the first await, so a second click can't start a parallel connection.
        if (!IsRunningInWindowsPe || IsNetworkShareConnecting) { return; }

        var requestedPath = NetworkSharePath.Trim();
        string shareRoot;
        try
        {
            // The typed path is reduced to its share root. An ArgumentException becomes the status
            // text and nothing is connected.
            shareRoot = WinPeNetworkShareService.GetShareRoot(requestedPath);
        }
        catch (ArgumentException exception)
        {
            NetworkShareStatus = exception.Message;
            return;
        }

        var userName = NetworkShareUser.Trim();
        IsNetworkShareConnecting = true;
        NetworkShareStatus = "Conectando a " + shareRoot + "...";
        try
        {
            // Runs on a thread-pool thread so the UI stays responsive. A blank user name or an
            // empty password is passed as null.
            await Task.Run(() =>
            {
                WinPeNetworkShareService.Connect(shareRoot,
                    string.IsNullOrWhiteSpace(userName) ? null : userName,
                    string.IsNullOrEmpty(password) ? null : password);
                // A connection that succeeds but leaves the folder unreachable is turned into an
                // exception here, so the catch below reports it as a failure.
                if (!Directory.Exists(shareRoot))
                {
                    throw new IOException("A conexão foi criada, mas a pasta não está acessível.");
                }
            });

            // Records each root once, ignoring case, so reconnecting to the same share with
            // different casing adds no duplicate.
            if (!_connectedNetworkShares.Contains(shareRoot, StringComparer.OrdinalIgnoreCase))
            {
                _connectedNetworkShares.Add(shareRoot);
            }

            RefreshFilePickerLocations();
            // Opens the full requested path rather than just the root, so the user lands in the
            // subfolder they typed.
            LoadFilePickerDirectory(requestedPath);
            NetworkShareStatus = "Conectado a " + shareRoot + ".";
        }
        catch (Exception exception)
        {
            NetworkShareStatus = "Falha ao conectar: " + exception.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the connect control is re-enabled either way.
            IsNetworkShareConnecting = false;
        }
    }

    private void LoadFilePickerDirectory(string directory)
    {
        // A blank argument means the backup folder.
        var currentDirectory = string.IsNullOrWhiteSpace(directory) ? _paths.BackupDirectory : directory;

        try
        {
            // The backup folder is created first so the fallback can be opened. A requested folder
            // that no longer exists falls back to it too.
            Directory.CreateDirectory(_paths.BackupDirectory);
            if (!Directory.Exists(currentDirectory)) { currentDirectory = _paths.BackupDirectory; }

            FilePickerItems.Clear();
            var previousDirectory = FilePickerCurrentDirectory;
            FilePickerCurrentDirectory = Path.GetFullPath(currentDirectory);
            // History is recorded only for ordinary navigation, and only when the folder actually
            // changes. Reloading the same folder after a rename adds no entry. Any new navigation
            // clears the forward stack.
            if (!_isNavigatingFilePickerHistory &&
                !string.IsNullOrWhiteSpace(previousDirectory) &&
                !string.Equals(previousDirectory, FilePickerCurrentDirectory, StringComparison.OrdinalIgnoreCase))
            {
                _filePickerBackHistory.Push(previousDirectory);
                _filePickerForwardHistory.Clear();
            }
            RefreshFilePickerNavigationState();
            RefreshFilePickerBreadcrumbs();
            UpdateSelectedFilePickerLocationForDirectory(FilePickerCurrentDirectory);

            // Subfolders come first, sorted by name ignoring case.
            foreach (var subdirectory in Directory.EnumerateDirectories(FilePickerCurrentDirectory)
                         .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase))
            {
                FilePickerItems.Add(new FilePickerItemViewModel(subdirectory, true));
            }

            // Image files are listed only when picking a restore image, newest write time first.
            // In folder mode only subfolders appear.
            if (_filePickerMode == FilePickerMode.RestoreImage)
            {
            foreach (var archive in Directory.EnumerateFiles(FilePickerCurrentDirectory)
                         .Where(IsSupportedRestoreImage)
                         .OrderByDescending(File.GetLastWriteTime))
            {
                FilePickerItems.Add(new FilePickerItemViewModel(archive, false));
            }
            }

            SelectedFilePickerItem = null;
            // An empty list gets a mode-specific hint. Otherwise the count is shown, e.g. 3
            // folders and 2 images give "5 item(ns) encontrados.".
            FilePickerStatus = FilePickerItems.Count == 0
                ? _filePickerMode == FilePickerMode.Folder
                    ? "Esta pasta não possui subpastas. Você pode usá-la como destino."
                    : "Nenhuma imagem Lorvimex encontrada nesta pasta."
                : $"{FilePickerItems.Count} item(ns) encontrados.";
        }
        catch (Exception exception)
        {
            // The current folder and history changed earlier in the try keep their new values;
            // only the listing and selection are cleared.
            FilePickerItems.Clear();
            SelectedFilePickerItem = null;
            FilePickerStatus = "Não foi possível abrir a pasta: " + exception.Message;
        }
    }

    private void NavigateFilePickerBack()
    {
        // Example: back [A], current B. B goes onto forward and A is loaded, leaving back empty
        // and forward [B].
        if (_filePickerBackHistory.Count == 0) { return; }
        _filePickerForwardHistory.Push(FilePickerCurrentDirectory);
        NavigateFilePickerHistory(_filePickerBackHistory.Pop());
    }

    private void NavigateFilePickerForward()
    {
        if (_filePickerForwardHistory.Count == 0) { return; }
        _filePickerBackHistory.Push(FilePickerCurrentDirectory);
        NavigateFilePickerHistory(_filePickerForwardHistory.Pop());
    }

    private void NavigateFilePickerHistory(string directory)
    {
        try
        {
            // The flag stops LoadFilePickerDirectory from pushing onto the back stack again. It is
            // cleared in finally so an exception can't leave it set.
            _isNavigatingFilePickerHistory = true;
            LoadFilePickerDirectory(directory);
        }
        finally
        {
            _isNavigatingFilePickerHistory = false;
            // Repeated here because the stacks were changed before the load, and a load that
            // failed early skips its own refresh.
            RefreshFilePickerNavigationState();
        }
    }

    private void RefreshFilePickerNavigationState()
    {
        OnPropertyChanged(nameof(FilePickerCanGoUp));
        OnPropertyChanged(nameof(FilePickerCanGoBack));
        OnPropertyChanged(nameof(FilePickerCanGoForward));
        // Makes WPF re-query CanExecute, so the Up/Back/Forward commands re-enable or disable at
        // once.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RefreshFilePickerBreadcrumbs()
    {
        FilePickerBreadcrumbs.Clear();
        if (string.IsNullOrWhiteSpace(FilePickerCurrentDirectory)) { return; }

        var root = Path.GetPathRoot(FilePickerCurrentDirectory);
        if (string.IsNullOrWhiteSpace(root)) { return; }

        // The root becomes the first crumb, with its trailing backslash trimmed for display.
        // Example: C:\Backups\Daily gives "C:" (C:\), "Backups" (C:\Backups) and "Daily"
        // (C:\Backups\Daily).
        FilePickerBreadcrumbs.Add(new FilePickerBreadcrumbItemViewModel(root.TrimEnd('\\'), root));
        var relative = Path.GetRelativePath(root, FilePickerCurrentDirectory);
        // GetRelativePath returns "." when the current folder is the root itself, so only the root
        // crumb remains.
        if (relative == "." || string.IsNullOrWhiteSpace(relative)) { return; }

        var current = root;
        // Splits on both separators and skips empty parts. Each crumb carries the cumulative path
        // up to that part.
        foreach (var part in relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]).Where(part => !string.IsNullOrWhiteSpace(part)))
        {
            current = Path.Combine(current, part);
            FilePickerBreadcrumbs.Add(new FilePickerBreadcrumbItemViewModel(part, current));
        }
    }

    private void OpenFilePickerParent()
    {
        var parent = Directory.GetParent(FilePickerCurrentDirectory);
        // GetParent returns null at a root, so Up does nothing there.
        if (parent is not null) { LoadFilePickerDirectory(parent.FullName); }
    }

    private void ConfirmFilePickerSelection()
    {
        // Folder mode uses the current folder itself, whatever is selected. It saves the
        // destination and refreshes history and the summary before closing.
        if (_filePickerMode == FilePickerMode.Folder)
        {
            BackupDestinationPath = FilePickerCurrentDirectory;
            SaveSettings();
            RefreshHistory();
            RefreshSystemSummary();
            IsFilePickerOpen = false;
            return;
        }

        if (SelectedFilePickerItem is null)
        {
            FilePickerStatus = "Selecione uma pasta ou imagem.";
            return;
        }

        if (SelectedFilePickerItem.IsDirectory)
        {
            LoadFilePickerDirectory(SelectedFilePickerItem.FullPath);
            return;
        }

        // A selected image becomes the restore source and is registered in the history store
        // before the picker closes.
        RestoreArchivePath = SelectedFilePickerItem.FullPath;
        _historyStore.EnsureImageInHistory(RestoreArchivePath);
        RefreshHistory();
        IsFilePickerOpen = false;
    }

    private void ActivateFilePickerItem(FilePickerItemViewModel? item)
    {
        if (item is null) { return; }
        SelectedFilePickerItem = item;
        if (item.IsDirectory)
        {
            // Opening a folder clears the selection, since the old item is no longer listed.
            LoadFilePickerDirectory(item.FullPath);
            SelectedFilePickerItem = null;
            return;
        }

        // Only images, and only in restore mode, confirm on activation.
        if (_filePickerMode == FilePickerMode.RestoreImage) { ConfirmFilePickerSelection(); }
    }

    public void ActivateSelectedFilePickerItem()
    {
        ActivateFilePickerItem(SelectedFilePickerItem);
    }

    public void BeginFilePickerPathEdit()
    {
        FilePickerEditablePath = FilePickerCurrentDirectory;
        IsFilePickerPathEditing = true;
    }

    public void CommitFilePickerPathEdit()
    {
        var destination = FilePickerEditablePath.Trim();
        // Only an existing folder is accepted after trimming. Otherwise edit mode stays on and the
        // status explains why.
        if (Directory.Exists(destination))
        {
            IsFilePickerPathEditing = false;
            LoadFilePickerDirectory(destination);
            return;
        }

        FilePickerStatus = "Caminho não encontrado.";
    }

    public void CancelFilePickerPathEdit()
    {
        FilePickerEditablePath = FilePickerCurrentDirectory;
        IsFilePickerPathEditing = false;
    }

    public void BeginRenameFilePickerItem(FilePickerItemViewModel? item) => item?.BeginRename();

    public void CommitRenameFilePickerItem(FilePickerItemViewModel? item)
    {
        if (item is null || !item.IsRenaming) { return; }

        var newName = item.EditableName.Trim();
        // An empty or unchanged name (ordinal comparison) just leaves rename mode. A case-only
        // change such as "a.lorvimex" to "A.lorvimex" passes, because the check below ignores a
        // destination equal to the item's own path.
        if (string.IsNullOrWhiteSpace(newName) || newName.Equals(item.Name, StringComparison.Ordinal))
        {
            item.EndRename();
            return;
        }

        try
        {
            // The new name is placed in the item's own parent folder. The current folder is used
            // only when GetDirectoryName returns null.
            var destination = Path.Combine(Path.GetDirectoryName(item.FullPath) ?? FilePickerCurrentDirectory, newName);
            if (!string.Equals(destination, item.FullPath, StringComparison.OrdinalIgnoreCase) &&
                (File.Exists(destination) || Directory.Exists(destination)))
            {
                FilePickerStatus = "Já existe um item com esse nome.";
                // Returns while still in rename mode, so the user can correct the name. An
                // exception below also leaves rename mode on.
                return;
            }

            if (item.IsDirectory) { Directory.Move(item.FullPath, destination); }
            else { File.Move(item.FullPath, destination); }

            item.EndRename();
            // A reload picks up the new name and re-sorts the list.
            LoadFilePickerDirectory(FilePickerCurrentDirectory);
        }
        catch (Exception exception)
        {
            FilePickerStatus = "Não foi possível renomear: " + exception.Message;
        }
    }

    public void CancelRenameFilePickerItem(FilePickerItemViewModel? item) => item?.EndRename();

    public void MoveOrCopyFilePickerItems(IEnumerable<FilePickerItemViewModel> items, string targetDirectory, DragDropOperation operation)
    {
        // Drops an item whose path is the target folder itself, so dropping a folder onto itself
        // does nothing.
        var itemList = items.Where(item => !string.Equals(item.FullPath, targetDirectory, StringComparison.OrdinalIgnoreCase)).ToList();
        if (itemList.Count == 0 || !Directory.Exists(targetDirectory)) { return; }

        try
        {
            foreach (var item in itemList)
            {
                // Existing names are never overwritten. Dropping "image.lorvimex" where one exists
                // produces "image (2).lorvimex".
                var destination = GetUniqueDestinationPath(Path.Combine(targetDirectory, item.Name));
                if (operation == DragDropOperation.Move)
                {
                    if (item.IsDirectory) { Directory.Move(item.FullPath, destination); }
                    else { File.Move(item.FullPath, destination); }
                }
                else
                {
                    if (item.IsDirectory) { CopyDirectory(item.FullPath, destination); }
                    else { File.Copy(item.FullPath, destination); }
                }
            }

            // Items are handled in order. An exception stops at that item, leaves earlier ones
            // moved or copied, and skips this status and the reload.
            FilePickerStatus = operation == DragDropOperation.Move ? $"{itemList.Count} item(ns) movidos." : $"{itemList.Count} item(ns) copiados.";
            LoadFilePickerDirectory(FilePickerCurrentDirectory);
        }
        catch (Exception exception)
        {
            FilePickerStatus = "Operação cancelada: " + exception.Message;
        }
    }

    public void DeleteFilePickerItems(IEnumerable<FilePickerItemViewModel> items, bool permanent)
    {
        var itemList = items.ToList();
        if (itemList.Count == 0) { return; }

        try
        {
            foreach (var item in itemList)
            {
                if (item.IsDirectory)
                {
                    // The VisualBasic file system API sends items to the Recycle Bin unless
                    // permanent is set, and shows only error dialogs. As with move, the first
                    // exception stops the loop.
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(item.FullPath, UIOption.OnlyErrorDialogs,
                        permanent ? RecycleOption.DeletePermanently : RecycleOption.SendToRecycleBin);
                }
                else
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(item.FullPath, UIOption.OnlyErrorDialogs,
                        permanent ? RecycleOption.DeletePermanently : RecycleOption.SendToRecycleBin);
                }
            }

            FilePickerStatus = permanent ? $"{itemList.Count} item(ns) excluídos permanentemente." : $"{itemList.Count} item(ns) enviados para a lixeira.";
            LoadFilePickerDirectory(FilePickerCurrentDirectory);
        }
        catch (Exception exception)
        {
            FilePickerStatus = "Não foi possível excluir: " + exception.Message;
        }
    }

    public static DragDropOperation GetDefaultFilePickerDropOperation(string sourcePath, string targetDirectory, ModifierKeys modifiers)
    {
        // Ctrl wins over Shift when both are held. With no modifier, a drop across different path
        // roots copies (C:\a to D:\b) and one within the same root moves.
        if (modifiers.HasFlag(ModifierKeys.Control)) { return DragDropOperation.Copy; }
        if (modifiers.HasFlag(ModifierKeys.Shift)) { return DragDropOperation.Move; }

        return !string.Equals(Path.GetPathRoot(sourcePath), Path.GetPathRoot(targetDirectory), StringComparison.OrdinalIgnoreCase)
            ? DragDropOperation.Copy
            : DragDropOperation.Move;
    }

    private static string GetUniqueDestinationPath(string destination)
    {
        if (!File.Exists(destination) && !Directory.Exists(destination)) { return destination; }
        var directory = Path.GetDirectoryName(destination) ?? "";
        var baseName = Path.GetFileNameWithoutExtension(destination);
        var extension = Path.GetExtension(destination);
        // Tries suffixes (2) through (999), then a GUID as the last resort. The extension is kept
        // after the suffix, so a folder "x.y" becomes "x (2).y".
        for (var index = 2; index < 1000; index++)
        {
            var candidate = Path.Combine(directory, $"{baseName} ({index}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) { return candidate; }
        }

        return Path.Combine(directory, $"{baseName} ({Guid.NewGuid():N}){extension}");
    }

    /// <summary>
    /// Copies recursively, creating each destination folder first. File.Copy is called without
    /// overwrite, so an existing file throws.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (var file in Directory.EnumerateFiles(sourceDirectory))
        {
            File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)));
        }

        foreach (var directory in Directory.EnumerateDirectories(sourceDirectory))
        {
            CopyDirectory(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)));
        }
    }

    private void UpdateSelectedFilePickerLocationForDirectory(string directory)
    {
        var root = Path.GetPathRoot(directory);
        // A location matches if it equals the folder, is an ancestor of it, or is its root. The
        // longest path wins: for C:\LorvimexBackups\Old with locations C:\ and C:\LorvimexBackups,
        // the latter is chosen.
        var selectedLocation = FilePickerLocations
            .Where(candidate => string.Equals(candidate.Path.TrimEnd('\\'), directory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
                                directory.StartsWith(candidate.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(candidate.Path.TrimEnd('\\'), root?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(candidate => candidate.Path.Length)
            .FirstOrDefault();

        // Writes the backing field and notifies only when a different object is chosen.
        if (!ReferenceEquals(_selectedFilePickerLocation, selectedLocation))
        {
            _selectedFilePickerLocation = selectedLocation;
            OnPropertyChanged(nameof(SelectedFilePickerLocation));
        }
    }

    private static bool IsSupportedRestoreImage(string path)
    {
        var extension = Path.GetExtension(path);
        // Extensions are compared ignoring case.
        return extension.Equals(".brdx", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".brudimg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".lorvimex", StringComparison.OrdinalIgnoreCase);
    }

    private static string FindWinPeRestoreImageDirectory(string fallbackDirectory)
    {
        // Checks ready removable, fixed and optical drives in name order. On each drive the
        // LorvimexBackups folder is checked before the drive root. The first folder holding a
        // supported image at its top level wins.
        foreach (var drive in DriveInfo.GetDrives().OrderBy(drive => drive.Name))
        {
            try
            {
                if (!drive.IsReady || drive.DriveType is not (DriveType.Removable or DriveType.Fixed or DriveType.CDRom)) { continue; }

                foreach (var directory in new[] { Path.Combine(drive.RootDirectory.FullName, "LorvimexBackups"), drive.RootDirectory.FullName })
                {
                    if (!Directory.Exists(directory)) { continue; }
                    if (Directory.EnumerateFiles(directory, "*", System.IO.SearchOption.TopDirectoryOnly).Any(IsSupportedRestoreImage))
                    {
                        return directory;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return fallbackDirectory;
    }

    private void BrowseRestoreDestination()
    {
        // Starts at the current destination if it exists, otherwise at the desktop. Cancelling
        // leaves the destination unchanged.
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Selecionar destino da restauração de arquivos",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(RestoreDestinationPath)
                ? RestoreDestinationPath
                : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        if (dialog.ShowDialog() == Forms.DialogResult.OK) { RestoreDestinationPath = dialog.SelectedPath; }
    }

    private async Task RestoreBackupAsync()
    {
        // The image is registered in history before either restore path, and the view refreshes
        // only if the store reports a change.
        if (_historyStore.EnsureImageInHistory(RestoreArchivePath)) { RefreshHistory(); }
        // Only these two extensions take the disk-restore path. Anything else is restored as a
        // file package.
        if (RestoreArchivePath.EndsWith(".brdx", StringComparison.OrdinalIgnoreCase) || RestoreArchivePath.EndsWith(".brudimg", StringComparison.OrdinalIgnoreCase))
        {
            await StartDiskRestoreAsync();
            return;
        }

        try
        {
            BeginOperation("Restaurando pacote .lorvimex...", "Restore");
            // Passes the archive size in bytes, or 1 when the file is not there.
            OperationProcess.BeginRestore(Path.GetFileName(RestoreArchivePath), RestoreDestinationPath, "Arquivos", File.Exists(RestoreArchivePath) ? new FileInfo(RestoreArchivePath).Length : 1L, false);
            var progress = CreateProgressReporter(false, true);
            await _backupEngine.RestoreAsync(RestoreArchivePath, RestoreDestinationPath, progress, _operationCts!.Token);
            // Checked after the await so a cancel that arrives as the engine returns is reported
            // as cancelled, not completed.
            _operationCts.Token.ThrowIfCancellationRequested();
            OperationStatus = "Restauração concluída.";
            ProgressPercent = 100d;
            ProgressEta = "Tempo estimado: concluído";
            CompleteOperationAndRunSelectedAction();
            // Switches to the history page only on success.
            CurrentPage = "Historico";
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operação cancelada.";
            OperationProcess.MarkCancelled();
        }
        catch (Exception exception)
        {
            // Failures are formatted with the RESTORE-002 support code, and the same text goes to
            // the status and the process view.
            var message = SupportErrorCodes.Format("RESTORE-002", exception.Message);
            OperationStatus = message;
            OperationProcess.Fail(message);
        }
        finally
        {
            EndOperation();
        }
    }

    private async Task RequestDiskRestoreAsync()
    {
        if (_restoreLayoutMode == CloneLayoutMode.LeaveFreeSpace)
        {
            // In leave-free-space mode, the reserved amount must parse and be smaller than every
            // selected target. Reserving 500 GB with a 480 GB target stops here.
            if (!TryGetRestoreReservedFreeSpaceBytes(out var reservedBytes, out var reservedSpaceError))
            {
                OperationStatus = reservedSpaceError;
                return;
            }

            if (SelectedDeployTargets.Any(target => target.Disk.SizeBytes <= reservedBytes))
            {
                OperationStatus = "O espaço livre reservado precisa ser menor que a capacidade de todos os destinos.";
                return;
            }
        }

        // With confirmation enabled, the dialog opens instead, and the restore starts later from
        // there.
        if (ConfirmBeforeRestore)
        {
            IsRestoreConfirmationOpen = true;
            return;
        }

        await StartDiskRestoreAsync();
    }

    private void OpenCloneConfirmation()
    {
        // The selection is validated before the dialog opens, and the message is cleared once it
        // passes.
        if (!ValidateCloneSelection(out var message))
        {
            CloneValidationMessage = message;
            return;
        }

        CloneValidationMessage = "";
        IsCloneConfirmationOpen = true;
    }

    private async Task ExecuteCloneAsync()
    {
        IsCloneConfirmationOpen = false;
        // Validated again because the selection may have changed while the dialog was open.
        if (!ValidateCloneSelection(out var message))
        {
            CloneValidationMessage = message;
            return;
        }

        // Both disks are captured before the operation starts, so the later refresh uses the
        // cloned target.
        var source = SelectedSourceDisk!;
        var target = SelectedTargetDisk!;
        var options = BuildCloneOptions();
        var completed = false;
        try
        {
            BeginOperation("Clonando disco...", "Clone");
            OperationProcess.Begin(source, target, CloneLayoutSummary);
            var progress = CreateProgressReporter(false, true);
            await _lorvimexEngine.CloneAsync(source, target, options, progress, _operationCts!.Token);
            _operationCts.Token.ThrowIfCancellationRequested();
            OperationStatus = "Clonagem concluída.";
            CompleteOperationAndRunSelectedAction();
            completed = true;
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operação cancelada.";
            OperationProcess.MarkCancelled();
        }
        catch (Exception exception)
        {
            OperationStatus = "Falha na clonagem: " + exception.Message;
            OperationProcess.Fail(exception.Message);
        }
        finally
        {
            EndOperation();
        }

        if (completed)
        {
            // Runs after finally, so after EndOperation, and only on success. It passes the
            // target's number and uses the lifetime token rather than the finished operation's
            // token.
            await RefreshDisksAsync(target.Number, cancellationToken: _lifetimeCts.Token);
        }
    }
}
