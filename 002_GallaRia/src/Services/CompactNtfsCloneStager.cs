/*
 * Creates or reuses an expandable VHDX image file on a local fixed NTFS drive and attaches it as a
 * temporary disk. It then runs Storage cmdlets and chkdsk against the NTFS partition inside that
 * disk to measure, shrink, scan and repair it. CreateAsync either reattaches a cached image whose
 * ready marker matches the key, or builds a new image through DiskPart after choosing a staging
 * directory by free space and bus type. Each mount-time operation first calls
 * EnsureTemporaryIdentityForMountAsync, which swaps the disk's MBR signature or GPT identity once,
 * and SetOfflineForCloneAsync takes the disk offline and puts the saved identity back. Every
 * script runs through RunPowerShellAsync and first checks that the disk number still maps to the
 * image path and is not a boot or system disk. DisposeAsync detaches the image and deletes it
 * unless it was kept as a cache.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaRia.Engine;
using Microsoft.Win32.SafeHandles;

namespace GallaRia.Services;

/// <summary>
/// Staging temporário para o NTFS compacto.
///
/// Usar um VHDX dentro da partição recém criada no disco de destino é
/// operacionalmente inseguro: o Windows pode disputar o alvo durante a
/// reparação NTFS e a redução em espelho aumenta o tempo total versus o
/// caminho antigo de partição única.
///
/// Esta classe cria um arquivo separado fora do disco alvo. O DiskPart cria
/// um VHDX dinâmico; em seguida, PowerShell usa os cmdlets Storage
/// documentados para montar/offline o disco temporário, redimensionar a
/// partição NTFS e removê-lo.
/// </summary>
#pragma warning disable CA1060, CA1416 // P/Invoke isolado no destaque do VHDX; plataforma protegida por IsWindows
internal sealed class CompactNtfsCloneStager : IAsyncDisposable
{
    /// <summary>
    /// Names the environment variable that, when set, overrides automatic staging directory
    /// selection. SelectStagingRootAsync validates that directory's drive, and
    /// EnumerateExistingCacheRoots also searches the directory for cached images.
    /// </summary>
    internal const string StagingDirectoryEnvironmentVariable =
        "LORVIMEX_COMPACT_STAGING_DIRECTORY";
    // Evita que uma única chamada externa bloqueie o assistente internamente
    // sem confundir uma redução NTFS legitimamente lenta com falta de progresso.
    internal static readonly TimeSpan PowerShellOperationTimeout =
        TimeSpan.FromMinutes(4);
    /// <summary>
    /// Longer limit passed to RunPowerShellAsync only by ResizeNtfsPartitionAsync and
    /// PrepareGptNtfsForSmallerDiskAsync, whose Resize-Partition step can outlast the default four
    /// minutes.
    /// </summary>
    private static readonly TimeSpan NtfsResizeTimeout =
        TimeSpan.FromMinutes(20);
    /// <summary>
    /// Access mask requested from OpenVirtualDisk in TryDetachVirtualDiskNative so that the
    /// returned handle can be passed to DetachVirtualDisk.
    /// </summary>
    private const uint VirtualDiskAccessDetach = 0x00040000;

    /// <summary>
    /// Native virtdisk entry point; it returns a Win32 error code, with zero meaning success, and
    /// hands back the opened virtual disk handle.
    /// </summary>
    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint OpenVirtualDisk(
        ref VirtualStorageType virtualStorageType, string path,
        uint virtualDiskAccessMask, uint flags, nint parameters,
        out SafeFileHandle handle);

    /// <summary>
    /// Detaches the virtual disk behind an opened handle; a zero return means success, which
    /// TryDetachVirtualDiskNative turns into its boolean result.
    /// </summary>
    [DllImport("virtdisk.dll")]
    private static extern uint DetachVirtualDisk(
        SafeFileHandle virtualDiskHandle, uint flags,
        uint providerSpecificFlags);

    /// <summary>
    /// Directory that holds the image and its marker; TryDeleteOwnedFile refuses to delete anything
    /// whose full path is not under it.
    /// </summary>
    private readonly string stagingRoot;
    /// <summary>
    /// Null for a throwaway stage-GUID image; otherwise the 32-character hex key embedded in the
    /// cache-KEY.vhdx file name and written into the .ready marker.
    /// </summary>
    private readonly string? cacheKey;
    /// <summary>
    /// Decides whether DisposeAsync keeps the image and marker. It starts true only on a cache hit,
    /// becomes true in MarkCacheReady and becomes false in InvalidateCache.
    /// </summary>
    private bool preserveOnDispose;
    private bool disposed;
    /// <summary>
    /// Non-null while a temporary identity is applied: originalMbrSignature holds the MBR signature
    /// read before the swap, and originalGptIdentity holds the snapshot returned by
    /// GptIdentityEditor. EnsureTemporaryIdentityForMountAsync skips its work while either is set,
    /// and SetOfflineForCloneAsync restores and clears them.
    /// </summary>
    private uint? originalMbrSignature;
    private GptIdentitySnapshot? originalGptIdentity;

    /// <summary>
    /// Private; only CreateAsync builds instances, after the disk has been attached and its number,
    /// size and sector sizes have been checked.
    /// </summary>
    private CompactNtfsCloneStager(
        string stagingRoot,
        string path,
        int diskNumber,
        long size,
        int logicalSectorSize,
        int physicalSectorSize,
        string pnpDeviceId,
        TimeSpan creationDuration,
        string? cacheKey = null,
        bool cacheHit = false)
    {
        this.stagingRoot = stagingRoot;
        this.cacheKey = cacheKey;
        // A reused cache image is preserved on dispose from the start, while a freshly built one
        // is deleted unless MarkCacheReady runs.
        preserveOnDispose = cacheHit;
        Path = path;
        DiskNumber = diskNumber;
        CreationDuration = creationDuration;
        IsCacheHit = cacheHit;
        // Wraps the attached staging disk in a physical disk descriptor with fixed display
        // strings. It then replaces the PnP device id with the one read from Win32_DiskDrive,
        // which is empty when that query found nothing. GptIdentityEditor receives this
        // descriptor.
        Descriptor = LorvimexDeviceDescriptor.PhysicalDisk(
            diskNumber, size, logicalSectorSize, physicalSectorSize,
            "Lorvimex NTFS Compact Staging VHDX",
            $"lorvimex-stage-{diskNumber}",
            "FILE:LORVIMEX-COMPACT-STAGE", false, true) with
        {
            PnpDeviceId = pnpDeviceId
        };
    }

    public string Path { get; }
    public int DiskNumber { get; }
    public LorvimexDeviceDescriptor Descriptor { get; }
    public TimeSpan CreationDuration { get; }
    public bool IsCacheHit { get; }

    /// <summary>
    /// Picks chkdsk switches for the staging volume. Outside WinPE a quick scan uses /scan /perf
    /// and a full scan uses plain /scan; inside WinPE both cases use the switches below.
    /// </summary>
    internal static string[] GetNtfsScanArguments(
        bool windowsPe,
        bool quickScan)
    {
        if (!windowsPe)
        {
            return quickScan
                ? ["/scan", "/perf"]
                : ["/scan"];
        }

        // No WinPE, /f repara o staging temporário; /x é restrito ao staging
        // temporário e nunca à cópia sendo aplicada ao disco de destino.
        return ["/f", "/x"];
    }

    /// <summary>
    /// Cache lookup runs before any free space check, so a matching image on any known staging root
    /// is reused even on a nearly full drive. Otherwise a root is selected, free space is verified,
    /// any stale file at the target cache path is removed, and a new expandable VHDX is created and
    /// attached.
    /// </summary>
    public static async Task<CompactNtfsCloneStager> CreateAsync(
        long sourceLength,
        long expectedStoredBytes = 0,
        CancellationToken cancellationToken = default,
        Action<string>? log = null,
        string? cacheKey = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "Clone NTFS compacto exige o provedor de armazenamento do Windows.");
        // The key is spliced into file names, so only exactly 32 lowercase hex characters are
        // accepted; an uppercase or 31-character key throws ArgumentException.
        if (cacheKey is not null && !IsSafeCacheKey(cacheKey))
            throw new ArgumentException(
                "Chave do cache compacto inválida.", nameof(cacheKey));
        if (cacheKey is not null)
        {
            // Each existing root is tried in turn. An image without its .ready marker is skipped
            // here, and a broken one is deleted so the loop moves on to the next root.
            foreach (var cacheRoot in EnumerateExistingCacheRoots())
            {
                var cachedPath = System.IO.Path.Combine(
                    cacheRoot, $"cache-{cacheKey}.vhdx");
                var cachedReadyPath = cachedPath + ".ready";
                if (!File.Exists(cachedPath) || !File.Exists(cachedReadyPath))
                    continue;
                try
                {
                    // The marker must hold exactly the key, compared ordinally after trimming
                    // whitespace; a mismatch is handled like any other invalid cache.
                    var cachedMarker = File.ReadAllText(cachedReadyPath).Trim();
                    if (!cachedMarker.Equals(
                            cacheKey, StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "O marcador do cache compacto não corresponde à imagem.");
                    var cacheWatch = Stopwatch.StartNew();
                    // AttachExistingAsync leaves the cached disk offline; the time it takes
                    // becomes CreationDuration for a cache hit.
                    var cached = await AttachExistingAsync(
                        cachedPath, cancellationToken);
                    cacheWatch.Stop();
                    // Windows can expose an expandable VHDX slightly larger
                    // than the image length, while an incomplete smaller disk
                    // remains invalid.
                    const long cacheSizeTolerance = 1048576;
                    // Example: for a 1,000,000,000-byte source, a disk of 1,000,341,504 bytes
                    // passes. A disk of 999,999,488 bytes is rejected as smaller, and one of
                    // 1,001,048,576 bytes is rejected as one MiB or more larger.
                    if (cached.Size < sourceLength ||
                        cached.Size - sourceLength >= cacheSizeTolerance)
                        throw new InvalidOperationException(
                            "O tamanho lógico do cache compacto não corresponde à imagem.");
                    // Refreshing the marker's write time makes PruneOldCaches, which orders
                    // markers by last write, treat this image as recently used.
                    TryTouchFile(cachedReadyPath);
                    log?.Invoke(
                        $"Staging VHDX [cache hit antes da reserva de espaço]: " +
                        $"anexado em {cacheWatch.Elapsed.TotalMilliseconds:0} ms; " +
                        $"arquivo={new FileInfo(cachedPath).Length} bytes; caminho={cachedPath}.");
                    return new CompactNtfsCloneStager(
                        cacheRoot, cachedPath, cached.DiskNumber,
                        cached.Size, cached.LogicalSectorSize,
                        cached.PhysicalSectorSize, cached.PnpDeviceId,
                        cacheWatch.Elapsed, cacheKey, cacheHit: true);
                }
                catch (Exception ex) when (
                    ex is IOException or
                          InvalidOperationException or
                          JsonException)
                {
                    log?.Invoke(
                        $"Staging VHDX [cache inválido]: {ex.Message}; reconstruindo.");
                    // Cleanup of the invalid cache runs before falling through to the next root or
                    // to building a new image. Only IOException, InvalidOperationException and
                    // JsonException reach here; other exceptions propagate.
                    await TryDismountAsync(cachedPath);
                    TryDeleteOwnedFile(cacheRoot, cachedPath);
                    TryDeleteOwnedFile(cacheRoot, cachedReadyPath);
                }
            }
        }
        // Required space is the expected stored bytes plus 512 MiB; for 10 GiB expected this is
        // 11,274,289,152 bytes. checked turns an overflow into OverflowException.
        var requiredFreeBytes = checked(
            expectedStoredBytes + 512L * 1024 * 1024);
        var selectionWatch = Stopwatch.StartNew();
        var stagingRoot = await SelectStagingRootAsync(
            requiredFreeBytes, cancellationToken);
        selectionWatch.Stop();
        Directory.CreateDirectory(stagingRoot);
        // The selected directory can be the fallback under the temp path, which
        // SelectStagingRootAsync may return without checking space. Free space is therefore
        // checked again here, on the root of the directory actually chosen.
        var fullRoot = System.IO.Path.GetPathRoot(stagingRoot)!;
        var staging = new DriveInfo(fullRoot);
        if (staging.AvailableFreeSpace < requiredFreeBytes)
            throw new IOException(
                "Espaço temporário insuficiente para reduzir o NTFS: " +
                $"necessários aproximadamente {requiredFreeBytes / 1024.0 / 1024 / 1024:0.0} GB " +
                $"em {staging.Name}.");
        log?.Invoke(
            $"Staging VHDX: diretório selecionado={stagingRoot}; " +
            $"unidade={staging.Name}; livre={staging.AvailableFreeSpace} bytes; " +
            $"seleção={selectionWatch.Elapsed.TotalMilliseconds:0} ms.");
        // A cache build reuses the deterministic cache-KEY.vhdx name, while a keyless build gets a
        // random GUID name so separate stages do not collide.
        var path = System.IO.Path.Combine(
            stagingRoot, cacheKey is not null
                ? $"cache-{cacheKey}.vhdx"
                : $"stage-{Guid.NewGuid():N}.vhdx");
        var readyPath = path + ".ready";
        // A leftover image at the cache path, for example one whose marker was never written, is
        // detached and deleted so DiskPart can create the file fresh.
        if (cacheKey is not null)
        {
            await TryDismountAsync(path);
            TryDeleteOwnedFile(stagingRoot, path);
            TryDeleteOwnedFile(stagingRoot, readyPath);
        }
        // DiskPart reads its commands from this script file, created in the staging directory and
        // removed by the PowerShell finally block or by the catch below.
        var diskPartScript = System.IO.Path.Combine(
            stagingRoot, $"create-{Guid.NewGuid():N}.txt");

        /*
         * DiskPart cria e anexa o VHDX dinâmico. O PowerShell apenas valida
         * esse resultado e continua sem destruir o alvo selecionado pelo usuário.
         */
        var nativeMegabytes = checked((long)Math.Ceiling(sourceLength / 1024.0 / 1024.0));
        // The maximum size is the source length rounded up to whole MiB: 1,000,000,000 bytes is
        // 953.67 MiB, so 954 MiB (1,000,341,504 bytes) is requested. That keeps the disk at least
        // as large as the source and less than one MiB larger, as the check after creation
        // demands. The script ends by printing one JSON object that maps onto StagingDiskInfo.
        var script =
            "$ErrorActionPreference = 'Stop'\n" +
            $"$path = {PsQuote(path)}\n" +
            $"$diskPartScript = {PsQuote(diskPartScript)}\n" +
            "try {\n" +
            "  @(\n" +
            "    \"create vdisk file=`\"$path`\" maximum=" +
            $"{nativeMegabytes.ToString(CultureInfo.InvariantCulture)} type=expandable\"\n" +
            "    \"select vdisk file=`\"$path`\"\"\n" +
            "    'attach vdisk'\n" +
            "  ) | Set-Content -LiteralPath $diskPartScript -Encoding Ascii -Force\n" +
            "  & \"$env:SystemRoot\\System32\\diskpart.exe\" /s $diskPartScript | Out-Null\n" +
            "  if ($LASTEXITCODE -ne 0 -or -not (Test-Path -LiteralPath $path)) {\n" +
            "    throw \"O Windows não conseguiu criar o VHDX temporário (diskpart: $LASTEXITCODE).\"\n" +
            "  }\n" +
            "} finally {\n" +
            "  Remove-Item -LiteralPath $diskPartScript -Force -ErrorAction SilentlyContinue\n" +
            "}\n" +
            "$image = Get-DiskImage -ImagePath $path -ErrorAction Stop\n" +
            "$disk = $image | Get-Disk -ErrorAction Stop\n" +
            "if (-not $disk) { throw 'O módulo Storage não retornou o disco temporário.' }\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'O staging VHDX foi identificado incorretamente como disco de sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw \"O disco temporário não corresponde ao VHDX criado: $($disk.Location)\" }\n" +
            "$drive = Get-CimInstance Win32_DiskDrive -Filter \"Index = $($disk.Number)\" -ErrorAction SilentlyContinue | Select-Object -First 1\n" +
            "[pscustomobject]@{\n" +
            "  Path = $path\n" +
            "  DiskNumber = [int]$disk.Number\n" +
            "  Size = [int64]$disk.Size\n" +
            "  LogicalSectorSize = [int]$disk.LogicalSectorSize\n" +
            "  PhysicalSectorSize = [int]$disk.PhysicalSectorSize\n" +
            "  PnpDeviceId = if ($drive) { [string]$drive.PNPDeviceID } else { '' }\n" +
            "} | ConvertTo-Json -Compress";

        try
        {
            var createWatch = Stopwatch.StartNew();
            var output = await RunPowerShellAsync(script, cancellationToken);
            createWatch.Stop();
            // The output is the compressed JSON printed by the script; its property names match
            // StagingDiskInfo.
            var info = JsonSerializer.Deserialize<StagingDiskInfo>(output)
                ?? throw new InvalidOperationException(
                    "O Windows não retornou os dados do staging VHDX.");

            // The reported image path must equal the requested one (full paths, ignoring case).
            // The size must lie in [sourceLength, sourceLength + 1 MiB), and the disk number must
            // be non-negative.
            if (!System.IO.Path.GetFullPath(info.Path).Equals(
                    System.IO.Path.GetFullPath(path),
                    StringComparison.OrdinalIgnoreCase) ||
                info.Size < sourceLength ||
                info.Size - sourceLength >= 1048576L ||
                info.DiskNumber < 0)
                throw new InvalidOperationException(
                    "O staging VHDX retornou uma identidade inesperada.");

            // There was no cache hit here, so cacheHit stays false and the image is deleted on
            // dispose unless MarkCacheReady is called.
            return new CompactNtfsCloneStager(
                stagingRoot, path, info.DiskNumber, info.Size,
                info.LogicalSectorSize, info.PhysicalSectorSize,
                info.PnpDeviceId, createWatch.Elapsed, cacheKey);
        }
        catch
        {
            // Any failure, including cancellation and the checks above, detaches and deletes the
            // image, its marker and the DiskPart script before the original exception is rethrown.
            await TryDismountAsync(path);
            TryDeleteOwnedFile(stagingRoot, path);
            TryDeleteOwnedFile(stagingRoot, readyPath);
            TryDeleteOwnedFile(stagingRoot, diskPartScript);
            throw;
        }
    }

    /// <summary>
    /// Writes the key into the .ready marker, which CreateAsync later requires before reuse, keeps
    /// the image on dispose, and prunes older caches in the same directory. Does nothing for a
    /// keyless stage.
    /// </summary>
    public void MarkCacheReady()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (cacheKey is null)
            return;
        File.WriteAllText(Path + ".ready", cacheKey);
        preserveOnDispose = true;
        // With maximumCaches 2, the current image plus the single most recently marked other cache
        // survive; older ones are deleted.
        PruneOldCaches(stagingRoot, Path, maximumCaches: 2);
    }

    /// <summary>
    /// Only clears the keep flag; the marker stays on disk until DisposeAsync deletes both files.
    /// </summary>
    public void InvalidateCache() => preserveOnDispose = false;

    /// <summary>
    /// Takes the staging disk offline and then restores the identity saved by
    /// EnsureTemporaryIdentityForMountAsync. The GPT restore is delegated to GptIdentityEditor; the
    /// MBR path runs a second script that writes the saved signature back while the disk is
    /// offline.
    /// </summary>
    public async Task SetOfflineForCloneAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Drive letters are removed only while the disk is still online; a disk that is already
        // offline goes straight to the restore step.
        var script =
            "$ErrorActionPreference = 'Stop'\n" +
            $"$path = {PsQuote(Path)}\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'O staging não pode ser colocado offline porque foi identificado como sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw \"O disco $($disk.Number) não corresponde ao staging VHDX.\" }\n" +
            "if (-not $disk.IsOffline) {\n" +
            "  foreach ($partition in @(Get-Partition -DiskNumber $disk.Number -ErrorAction SilentlyContinue)) {\n" +
            "    if ($partition.DriveLetter) {\n" +
            "      $accessPath = ([string]$partition.DriveLetter) + ':\\'\n" +
            "      Remove-PartitionAccessPath -InputObject $partition -AccessPath $accessPath -ErrorAction SilentlyContinue\n" +
            "    }\n" +
            "  }\n" +
            "}\n" +
            "if (-not $disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $true -ErrorAction Stop }\n" +
            "'OK'";
        await RunPowerShellAsync(script, cancellationToken);
        // The GPT snapshot is checked first; EnsureTemporaryIdentityForMountAsync sets only one of
        // the two fields.
        if (originalGptIdentity is not null)
        {
            await GptIdentityEditor.RestoreIdentityAsync(
                Descriptor, originalGptIdentity, cancellationToken);
        }
        else if (originalMbrSignature is { } signature)
        {
            // Before writing the saved signature as a decimal number, the restore script rechecks
            // the path and boot/system flags and forces the disk offline.
            var restoreScript =
                "$ErrorActionPreference = 'Stop'\n" +
                $"$path = {PsQuote(Path)}\n" +
                $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
                "if ($disk.IsBoot -or $disk.IsSystem -or [string]$disk.Location -ne $path) {\n" +
                "  throw 'A identidade MBR não pode ser restaurada porque o staging mudou.'\n" +
                "}\n" +
                "if (-not $disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $true -ErrorAction Stop }\n" +
                $"Set-Disk -Number $disk.Number -Signature {signature.ToString(CultureInfo.InvariantCulture)} -ErrorAction Stop\n" +
                "'OK'";
            await RunPowerShellAsync(restoreScript, cancellationToken);
        }
        // Clearing both fields makes the next mount-time call apply a fresh temporary identity. If
        // a restore throws, these lines are not reached and the saved values remain.
        originalMbrSignature = null;
        originalGptIdentity = null;
    }

    /// <summary>
    /// Shrinks the NTFS partition so that it ends no later than desiredDiskUseBytes, then verifies
    /// the new layout. Inside the script the requested size is also clamped to the current size and
    /// to the supported maximum, and a value below the supported minimum throws.
    /// </summary>
    public async Task ResizeNtfsPartitionAsync(
        int partitionNumber,
        long partitionOffset,
        long desiredDiskUseBytes,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A reported logical sector size below 512, including zero, is treated as 512, so the
        // rounding below never divides by zero.
        var logicalSector = Math.Max(512, Descriptor.LogicalSectorSize);
        // The space after the offset is rounded down to whole sectors. Example with 4096-byte
        // sectors: 10,000,000,000 minus a 1,048,576 offset is 9,998,951,424, which rounds down to
        // 9,998,950,400.
        var desiredPartitionSize = (desiredDiskUseBytes - partitionOffset) /
            logicalSector * logicalSector;
        if (desiredPartitionSize <= 0)
            throw new InvalidOperationException(
                "O destino não comporta a partição NTFS após o offset reservado.");
        // Must run before the script, because it brings the disk online under a temporary
        // identity; the script then cycles the disk offline and online again.
        await EnsureTemporaryIdentityForMountAsync(cancellationToken);

        var script =
            "$ErrorActionPreference = 'Stop'\n" +
            $"$path = {PsQuote(Path)}\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'Redução recusada: o disco temporário foi identificado como sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw \"Redução recusada: o disco $($disk.Number) não corresponde ao staging VHDX.\" }\n" +
            "# A tabela foi escrita em RAW enquanto o VHDX já estava anexado. Um\n" +
            "# ciclo offline/online força o Mount Manager a descartar o layout\n" +
            "# anterior e elimina a espera intermitente por um volume inexistente.\n" +
            "if (-not $disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $true -ErrorAction Stop }\n" +
            "Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop\n" +
            "Update-HostStorageCache\n" +
            "$deadline = [DateTime]::UtcNow.AddSeconds(12)\n" +
            "do {\n" +
            "  Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            $"  $partition = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction Stop\n" +
            "  $volume = $partition | Get-Volume -ErrorAction SilentlyContinue\n" +
            "  if ($volume -and [string]$volume.FileSystem -eq 'NTFS') { break }\n" +
            "  Start-Sleep -Milliseconds 200\n" +
            "} while ([DateTime]::UtcNow -lt $deadline)\n" +
            "if ([string]$volume.FileSystem -ne 'NTFS') { throw \"O staging não montou como NTFS: $($volume.FileSystem)\" }\n" +
            "$supported = $partition | Get-PartitionSupportedSize -ErrorAction Stop\n" +
            $"$desired = [int64]{desiredPartitionSize.ToString(CultureInfo.InvariantCulture)}\n" +
            "if ($desired -gt [int64]$partition.Size) { $desired = [int64]$partition.Size }\n" +
            "if ($desired -lt [int64]$supported.SizeMin) {\n" +
            "  throw \"O NTFS só pode ser reduzido com segurança até $([int64]$supported.SizeMin) bytes; o destino oferece $desired bytes.\"\n" +
            "}\n" +
            "if ($desired -gt [int64]$supported.SizeMax) { $desired = [int64]$supported.SizeMax }\n" +
            "if ($desired -lt [int64]$partition.Size) {\n" +
            "  Resize-Partition -InputObject $partition -Size $desired -Confirm:$false -ErrorAction Stop\n" +
            "}\n" +
            $"$updated = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction Stop\n" +
            "[pscustomobject]@{\n" +
            "  Size = [int64]$updated.Size\n" +
            "  Offset = [int64]$updated.Offset\n" +
            "} | ConvertTo-Json -Compress";
        // Resize-Partition can take a long time on a large volume, so this call uses the
        // twenty-minute limit.
        var output = await RunPowerShellAsync(
            script, cancellationToken, NtfsResizeTimeout);
        var updated = JsonSerializer.Deserialize<ResizedPartitionInfo>(output)
            ?? throw new InvalidOperationException(
                "O Windows não confirmou a redução do NTFS temporário.");
        // The offset must be unchanged and the partition must end within the requested use. A
        // partition that already ended within that bound passes without being resized.
        if (updated.Offset != partitionOffset ||
            updated.Size <= 0 ||
            updated.Offset + updated.Size > desiredDiskUseBytes)
            throw new InvalidOperationException(
                "O layout NTFS temporário não ficou dentro do tamanho solicitado.");
    }

    /// <summary>
    /// Prepares a GPT staging disk for a smaller target. It deletes every partition located after
    /// the Windows partition, shrinks the Windows NTFS partition and refreshes the disk. The
    /// returned JSON carries the sizes, the removed partition count and per-step timings measured
    /// inside the script.
    /// </summary>
    public async Task<CompactGptPreparationResult> PrepareGptNtfsForSmallerDiskAsync(
        int windowsPartitionNumber,
        long windowsPartitionOffset,
        long desiredDiskUseBytes,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Room reserved at the end of the target for the backup GPT structures; both the size
        // computed here and the final check leave this much space.
        const int gptSecondaryTableLength = 1048576; // 1 MiB alinhado
        var logicalSector = Math.Max(512, Descriptor.LogicalSectorSize);
        // Example with 512-byte sectors: a 34,359,738,368-byte target, minus 1,048,576 for the
        // backup table and a 16,777,216 offset, leaves 34,341,912,576 bytes, already a multiple of
        // 512.
        var desiredPartitionSize = (
            desiredDiskUseBytes -
            gptSecondaryTableLength -
            windowsPartitionOffset) / logicalSector * logicalSector;
        if (desiredPartitionSize <= 0)
            throw new InvalidOperationException(
                "O destino não comporta a partição Windows e a tabela GPT de backup.");

        // Brings the disk online under a temporary identity before the script; the script also
        // requires a GPT partition style.
        await EnsureTemporaryIdentityForMountAsync(cancellationToken);
        // Later partitions are removed from the highest offset down, and the Windows partition is
        // read again afterwards before its supported sizes are queried. Progress lines go to
        // stderr, so stdout holds only the final JSON.
        var script =
            "$ErrorActionPreference = 'Stop'\n" +
            $"$path = {PsQuote(Path)}\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'Redução GPT recusada: o staging foi identificado como sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw \"Redução GPT recusada: o disco $($disk.Number) não corresponde ao VHDX temporário.\" }\n" +
            "if ([string]$disk.PartitionStyle -ne 'GPT') { throw \"O staging não usa GPT: $($disk.PartitionStyle)\" }\n" +
            "if ($disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop }\n" +
            "Set-Disk -Number $disk.Number -IsReadOnly $false -ErrorAction SilentlyContinue\n" +
            "Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            "\n" +
            "$deadline = [DateTime]::UtcNow.AddSeconds(12)\n" +
            "do {\n" +
            "  Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            $"  $windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsPartitionNumber} -ErrorAction Stop\n" +
            "  $volume = $windows | Get-Volume -ErrorAction SilentlyContinue\n" +
            "  if ($volume -and [string]$volume.FileSystem -eq 'NTFS') { break }\n" +
            "  Start-Sleep -Milliseconds 200\n" +
            "} while ([DateTime]::UtcNow -lt $deadline)\n" +
            $"if ([int64]$windows.Offset -ne [int64]{windowsPartitionOffset.ToString(CultureInfo.InvariantCulture)}) {{\n" +
            "  throw \"A partição Windows esperada mudou de posição no staging.\"\n" +
            "}\n" +
            "if ([string]$volume.FileSystem -ne 'NTFS') { throw \"A partição Windows do staging não é NTFS: $($volume.FileSystem)\" }\n" +
            "\n" +
            "$removeWatch = [System.Diagnostics.Stopwatch]::StartNew()\n" +
            "[Console]::Error.WriteLine('Staging GPT: removendo particoes posteriores no VHDX temporario.')\n" +
            "$later = @(Get-Partition -DiskNumber $disk.Number -ErrorAction Stop |\n" +
            "  Where-Object { [int64]$_.Offset -gt [int64]$windows.Offset } |\n" +
            "  Sort-Object Offset -Descending)\n" +
            "foreach ($partition in $later) {\n" +
            "  Remove-Partition -InputObject $partition -Confirm:$false -ErrorAction Stop\n" +
            "}\n" +
            "$removeWatch.Stop()\n" +
            "\n" +
            $"$windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsPartitionNumber} -ErrorAction Stop\n" +
            "[Console]::Error.WriteLine('Staging GPT: consultando limites NTFS.')\n" +
            "$supported = $windows | Get-PartitionSupportedSize -ErrorAction Stop\n" +
            $"$desired = [int64]{desiredPartitionSize.ToString(CultureInfo.InvariantCulture)}\n" +
            "$originalSize = [int64]$windows.Size\n" +
            "if ($desired -gt $originalSize) { $desired = $originalSize }\n" +
            "if ($desired -lt [int64]$supported.SizeMin) {\n" +
            "  throw \"O NTFS usa dados demais: mínimo seguro $([int64]$supported.SizeMin) bytes; disponível $desired bytes.\"\n" +
            "}\n" +
            "if ($desired -gt [int64]$supported.SizeMax) { $desired = [int64]$supported.SizeMax }\n" +
            "$shrinkWatch = [System.Diagnostics.Stopwatch]::StartNew()\n" +
            "if ($desired -lt $originalSize) {\n" +
            "  [Console]::Error.WriteLine(\"Staging GPT: reduzindo NTFS de $originalSize para $desired bytes.\")\n" +
            "  Resize-Partition -InputObject $windows -Size $desired -Confirm:$false -ErrorAction Stop\n" +
            "  [Console]::Error.WriteLine('Staging GPT: reducao NTFS concluida.')\n" +
            "}\n" +
            "$shrinkWatch.Stop()\n" +
            "$gptWatch = [System.Diagnostics.Stopwatch]::StartNew()\n" +
            "Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            "$gptWatch.Stop()\n" +
            $"$updated = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsPartitionNumber} -ErrorAction Stop\n" +
            "[pscustomobject]@{\n" +
            "  Size = [int64]$updated.Size\n" +
            "  OriginalSize = $originalSize\n" +
            "  WasResized = ([int64]$updated.Size -lt $originalSize)\n" +
            "  Offset = [int64]$updated.Offset\n" +
            "  RemovedPartitions = [int]$later.Count\n" +
            $"  DesiredDiskUse = [int64]{desiredDiskUseBytes.ToString(CultureInfo.InvariantCulture)}\n" +
            "  RemovePartitionsMilliseconds = [double]$removeWatch.Elapsed.TotalMilliseconds\n" +
            "  ShrinkMilliseconds = [double]$shrinkWatch.Elapsed.TotalMilliseconds\n" +
            "  GptUpdateMilliseconds = [double]$gptWatch.Elapsed.TotalMilliseconds\n" +
            "} | ConvertTo-Json -Compress";

        var output = await RunPowerShellAsync(
            script, cancellationToken, NtfsResizeTimeout);
        var result = JsonSerializer.Deserialize<CompactGptPreparationResult>(output)
            ?? throw new InvalidOperationException(
                "O Windows não confirmou a preparação GPT/NTFS temporária.");
        // Same bounds as in ResizeNtfsPartitionAsync, plus the one MiB kept for the backup table.
        if (result.Offset != windowsPartitionOffset ||
            result.Size <= 0 ||
            result.Offset + result.Size + gptSecondaryTableLength >
                desiredDiskUseBytes)
            throw new InvalidOperationException(
                "O layout GPT/NTFS temporário não ficou dentro do destino solicitado.");
        return result;
    }

    /// <summary>
    /// Reports how small the target disk may be. Windows supplies the NTFS minimum partition size,
    /// and a reserve is added to it. The disk size is then rounded up to a whole GiB and capped at
    /// the staging disk length.
    /// </summary>
    public async Task<CompactNtfsMinimumSize> QueryMinimumSafeDiskSizeAsync(
        int partitionNumber,
        long partitionOffset,
        bool isGpt,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await EnsureTemporaryIdentityForMountAsync(cancellationToken);

        // Only reads sizes; nothing is resized. The volume wait loop allows up to 15 seconds,
        // polling every 250 ms.
        var script =
            "$ErrorActionPreference = 'Stop'\n" +
            $"$path = {PsQuote(Path)}\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'Consulta recusada: o staging foi identificado como sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw 'Consulta recusada: o disco não corresponde ao VHDX temporário.' }\n" +
            "if ($disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop }\n" +
            "Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            "Update-HostStorageCache\n" +
            "$deadline = [DateTime]::UtcNow.AddSeconds(15)\n" +
            "do {\n" +
            $"  $partition = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction Stop\n" +
            "  $volume = $partition | Get-Volume -ErrorAction SilentlyContinue\n" +
            "  if ($volume -and [string]$volume.FileSystem -eq 'NTFS') { break }\n" +
            "  Start-Sleep -Milliseconds 250\n" +
            "  Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            "} while ([DateTime]::UtcNow -lt $deadline)\n" +
            "if ([string]$volume.FileSystem -ne 'NTFS') { throw 'A partição selecionada não montou como NTFS.' }\n" +
            $"if ([int64]$partition.Offset -ne [int64]{
                partitionOffset.ToString(CultureInfo.InvariantCulture)}) {{\n" +
            "  throw 'A partição NTFS mudou de posição no staging.'\n" +
            "}\n" +
            "$supported = $partition | Get-PartitionSupportedSize -ErrorAction Stop\n" +
            "[pscustomobject]@{\n" +
            "  Offset = [int64]$partition.Offset\n" +
            "  OriginalPartitionSize = [int64]$partition.Size\n" +
            "  MinimumPartitionSize = [int64]$supported.SizeMin\n" +
            "  MaximumPartitionSize = [int64]$supported.SizeMax\n" +
            "} | ConvertTo-Json -Compress";
        var output = await RunPowerShellAsync(script, cancellationToken);
        var size = JsonSerializer.Deserialize<SupportedNtfsSizeInfo>(output)
            ?? throw new InvalidOperationException(
                "O Windows não retornou o tamanho mínimo seguro do NTFS.");
        // The returned offset must match, the minimum must be positive, and the current size must
        // not be below the minimum.
        if (size.Offset != partitionOffset ||
            size.MinimumPartitionSize <= 0 ||
            size.OriginalPartitionSize < size.MinimumPartitionSize)
            throw new InvalidOperationException(
                "O tamanho mínimo retornado pelo NTFS é inconsistente.");

        // The reserve is 2 GiB or a tenth of the minimum, whichever is larger: a 10 GiB minimum
        // gets 2 GiB, and a 30 GiB minimum gets 3 GiB.
        long customisationReserve = Math.Max(
            2147483648L, size.MinimumPartitionSize / 10);
        // The partition never grows beyond its current size, even when the minimum plus the
        // reserve exceeds it.
        var desiredPartitionSize = Math.Min(
            size.OriginalPartitionSize,
            checked(size.MinimumPartitionSize + customisationReserve));
        const long gptSecondaryTableAndFooter = 1048576;
        const long alignment = 1073741824;
        // Rounds up to a multiple of one GiB. Example: a 16 MiB offset, 33 GiB desired and 1 MiB
        // added for GPT give 33 GiB plus 17 MiB, which becomes 34 GiB (36,507,222,016 bytes). An
        // MBR layout adds nothing for the footer.
        long minimumDiskSize = checked((
            partitionOffset + desiredPartitionSize +
            (isGpt ? gptSecondaryTableAndFooter : 0) + alignment - 1) /
            alignment) * alignment;
        // Capped at the descriptor's Length, so the rounding cannot ask for more than the staging
        // disk itself.
        minimumDiskSize = Math.Min(Descriptor.Length, minimumDiskSize);
        return new CompactNtfsMinimumSize(
            size.MinimumPartitionSize,
            size.OriginalPartitionSize,
            desiredPartitionSize,
            minimumDiskSize);
    }

    /// <summary>
    /// Runs chkdsk on the staging NTFS volume, repairs it when the first scan reports problems, and
    /// scans again to confirm. A drive letter is added if the volume has none and removed in the
    /// finally block. The JSON result carries the three exit codes and the timings.
    /// </summary>
    public async Task<CompactNtfsRepairResult> RepairNtfsForCanonicalImageAsync(
        int partitionNumber, long partitionOffset,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await EnsureTemporaryIdentityForMountAsync(cancellationToken);
        // In WinPE the scan is an offline /f /x run, and chkdsk exit codes 1 and 2 count as
        // success; elsewhere an online /scan must return 0.
        var oldNtfsRecovery = WinPeCreationService.IsRunningInWindowsPe();
        var scanArguments = string.Join(", ", GetNtfsScanArguments(
            oldNtfsRecovery, quickScan: false).Select(PsQuote));
        // Repair uses /f /x in WinPE and /spotfix /x otherwise.
        var repairArguments = oldNtfsRecovery
            ? "'/f', '/x'"
            : "'/spotfix', '/x'";

        // Exit codes traced outside WinPE: a scan returning 0 skips repair; any other code runs
        // /spotfix, which may return at most 1, and the final /scan must return 0. Inside WinPE, a
        // first run returning 0, 1 or 2 skips repair; other codes trigger a second /f /x run
        // allowed up to 2, and verification accepts 0, 1 or 2. WasRepaired is true for any nonzero
        // first code.
        var script =
            "$ErrorActionPreference = 'Stop'\n" +
            "$ProgressPreference = 'SilentlyContinue'\n" +
            $"$offlineScan = {(oldNtfsRecovery ? "$true" : "$false")}\n" +
            $"$path = {PsQuote(Path)}\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'Reparo NTFS recusado: o staging foi identificado como sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw 'Reparo NTFS recusado: o disco não corresponde ao VHDX temporário.' }\n" +
            "if ($disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop }\n" +
            "Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            "Update-HostStorageCache\n" +
            $"$partition = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction Stop\n" +
            $"if ([int64]$partition.Offset -ne [int64]{
                partitionOffset.ToString(CultureInfo.InvariantCulture)}) {{\n" +
            "  throw 'A partição Windows mudou de posição antes do reparo NTFS.'\n" +
            "}\n" +
            "$volume = $partition | Get-Volume -ErrorAction SilentlyContinue\n" +
            "if (-not $volume -or [string]$volume.FileSystem -ne 'NTFS') {\n" +
            "  throw 'A cópia temporária não montou como NTFS para verificação.'\n" +
            "}\n" +
            "$assignedDriveLetter = $false\n" +
            "try {\n" +
            "if (-not $volume.DriveLetter) {\n" +
            "  $partition | Add-PartitionAccessPath -AssignDriveLetter -ErrorAction Stop\n" +
            $"  $partition = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction Stop\n" +
            "  $volume = $partition | Get-Volume -ErrorAction Stop\n" +
            "  $assignedDriveLetter = $true\n" +
            "}\n" +
            "if (-not $volume.DriveLetter) { throw 'O Windows não atribuiu uma letra temporária ao NTFS do staging.' }\n" +
            "$drive = ([string]$volume.DriveLetter) + ':'\n" +
            "$chkdsk = Join-Path $env:SystemRoot 'System32\\chkdsk.exe'\n" +
            "\n" +
            "$scanWatch = [System.Diagnostics.Stopwatch]::StartNew()\n" +
            $"$scanArguments = @({scanArguments})\n" +
            "$scanOutput = (& $chkdsk $drive @scanArguments 2>&1 | Out-String)\n" +
            "$scanExit = [int]$LASTEXITCODE\n" +
            "$scanWatch.Stop()\n" +
            "$repairExit = 0\n" +
            "$repairMilliseconds = 0.0\n" +
            "if ($scanExit -ne 0 -and (-not $offlineScan -or $scanExit -notin @(1, 2))) {\n" +
            "  $repairWatch = [System.Diagnostics.Stopwatch]::StartNew()\n" +
            $"  $repairArguments = @({repairArguments})\n" +
            "  $repairOutput = (& $chkdsk $drive @repairArguments 2>&1 | Out-String)\n" +
            "  $repairExit = [int]$LASTEXITCODE\n" +
            "  $repairWatch.Stop()\n" +
            "  $repairMilliseconds = [double]$repairWatch.Elapsed.TotalMilliseconds\n" +
            $"  if ($repairExit -gt $(if ($offlineScan) {{ 2 }} else {{ 1 }})) {{\n" +
            "    throw \"O NTFS temporário precisa de reparo que o CHKDSK não concluiu (código $repairExit): $($repairOutput.Trim())\"\n" +
            "  }\n" +
            "}\n" +
            "\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop }\n" +
            "Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            "Update-HostStorageCache\n" +
            "$verifyWatch = [System.Diagnostics.Stopwatch]::StartNew()\n" +
            "$verifyOutput = (& $chkdsk $drive @scanArguments 2>&1 | Out-String)\n" +
            "$verifyExit = [int]$LASTEXITCODE\n" +
            "$verifyWatch.Stop()\n" +
            "if (($offlineScan -and $verifyExit -notin @(0, 1, 2)) -or (-not $offlineScan -and $verifyExit -ne 0)) {\n" +
            "  throw \"O NTFS temporário continuou inconsistente após o reparo (código $verifyExit): $($verifyOutput.Trim())\"\n" +
            "}\n" +
            "} finally {\n" +
            "if ($assignedDriveLetter) {\n" +
              $"  $partition = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction Stop\n" +
            "  Remove-PartitionAccessPath -InputObject $partition -AccessPath ($drive + '\\') -ErrorAction SilentlyContinue\n" +
            "}\n" +
            "}\n" +
            "[pscustomobject]@{\n" +
            "  InitialExitCode = $scanExit\n" +
            "  RepairExitCode = $repairExit\n" +
            "  FinalExitCode = $verifyExit\n" +
            "  WasRepaired = ($scanExit -ne 0)\n" +
            "  ScanMilliseconds = [double]$scanWatch.Elapsed.TotalMilliseconds\n" +
            "  RepairMilliseconds = $repairMilliseconds\n" +
            "  VerificationMilliseconds = [double]$verifyWatch.Elapsed.TotalMilliseconds\n" +
            "} | ConvertTo-Json -Compress";
        // Unlike the other methods, this one reports a missing JSON result as IOException.
        var output = await RunPowerShellAsync(script, cancellationToken);
        return JsonSerializer.Deserialize<CompactNtfsRepairResult>(output)
            ?? throw new IOException(
                "O Windows não retornou o resultado da verificação NTFS temporária.");
    }

    /// <summary>
    /// Single-pass chkdsk check of the staging volume. Exit codes 0, 1 and 2 are accepted, and 5
    /// only when the output contains one of the two phrases confirming an online repair. Any other
    /// code throws with the chkdsk output. A temporary drive letter is removed in the finally
    /// block.
    /// </summary>
    public async Task<CompactNtfsQuickScanResult> ScanAndRepairNtfsOnlineAsync(
        int partitionNumber,
        long partitionOffset,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await EnsureTemporaryIdentityForMountAsync(cancellationToken);
        // /scan /perf outside WinPE; /f /x inside it.
        var scanArguments = string.Join(", ", GetNtfsScanArguments(
            WinPeCreationService.IsRunningInWindowsPe(), quickScan: true)
            .Select(PsQuote));

        // The JSON result is written inside the try block, so it is already on stdout when the
        // finally block removes the drive letter.
        var script =
            "$ErrorActionPreference = 'Stop'\n" +
            "$ProgressPreference = 'SilentlyContinue'\n" +
            $"$path = {PsQuote(Path)}\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'Scan NTFS recusado: o staging foi identificado como sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw 'Scan NTFS recusado: o disco não corresponde ao VHDX temporário.' }\n" +
            "if ($disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop }\n" +
            "Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            "Update-HostStorageCache\n" +
            $"$partition = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction Stop\n" +
            $"if ([int64]$partition.Offset -ne [int64]{
                partitionOffset.ToString(CultureInfo.InvariantCulture)}) {{\n" +
            "  throw 'A partição Windows mudou de posição antes do scan NTFS.'\n" +
            "}\n" +
            "$volume = $partition | Get-Volume -ErrorAction SilentlyContinue\n" +
            "if (-not $volume -or [string]$volume.FileSystem -ne 'NTFS') {\n" +
            "  throw 'A cópia temporária não montou como NTFS para o scan.'\n" +
            "}\n" +
            "$assignedDriveLetter = $false\n" +
            "try {\n" +
            "  if (-not $volume.DriveLetter) {\n" +
            "    $partition | Add-PartitionAccessPath -AssignDriveLetter -ErrorAction Stop | Out-Null\n" +
            $"    $partition = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction Stop\n" +
            "    $volume = $partition | Get-Volume -ErrorAction Stop\n" +
            "    $assignedDriveLetter = $true\n" +
            "  }\n" +
            "  if (-not $volume.DriveLetter) { throw 'O Windows não atribuiu uma letra temporária ao NTFS do staging.' }\n" +
            "  $drive = ([string]$volume.DriveLetter) + ':'\n" +
            "  $chkdsk = Join-Path $env:SystemRoot 'System32\\chkdsk.exe'\n" +
            "  $scanWatch = [System.Diagnostics.Stopwatch]::StartNew()\n" +
            $"  $scanArguments = @({scanArguments})\n" +
            "  $scanOutput = (& $chkdsk $drive @scanArguments 2>&1 | Out-String)\n" +
            "  $scanExit = [int]$LASTEXITCODE\n" +
            "  $scanWatch.Stop()\n" +
            "  # A documentação do CHKDSK define 0/1/2 como sucesso, reparo ou\n" +
            "  # limpeza concluída. Nesta versão do Windows, /scan também\n" +
            "  # retorna 5 quando corrige links de índice online; nesse caso\n" +
            "  # exija confirmação textual explícita da correção.\n" +
            "  $documentedSuccess = $scanExit -in @(0, 1, 2)\n" +
            "  $onlineRepairConfirmed = $scanExit -eq 5 -and\n" +
            "    $scanOutput -match '(?i)(todos foram resolvidos online|successfully fixed them online)'\n" +
            "  if (-not $documentedSuccess -and -not $onlineRepairConfirmed) {\n" +
            "    throw \"O scan NTFS temporário não confirmou um volume íntegro (código $scanExit): $($scanOutput.Trim())\"\n" +
            "  }\n" +
            "  [pscustomobject]@{\n" +
            "    ExitCode = $scanExit\n" +
            "    WasRepaired = ($scanExit -ne 0)\n" +
            "    ScanMilliseconds = [double]$scanWatch.Elapsed.TotalMilliseconds\n" +
            "  } | ConvertTo-Json -Compress\n" +
            "} finally {\n" +
            "  if ($assignedDriveLetter) {\n" +
            $"    $partition = Get-Partition -DiskNumber $disk.Number -PartitionNumber {partitionNumber} -ErrorAction SilentlyContinue\n" +
            "    if ($partition -and $volume.DriveLetter) {\n" +
            "      Remove-PartitionAccessPath -InputObject $partition -AccessPath (([string]$volume.DriveLetter) + ':\\') -ErrorAction SilentlyContinue\n" +
            "    }\n" +
            "  }\n" +
            "}";
        var output = await RunPowerShellAsync(script, cancellationToken);
        return JsonSerializer.Deserialize<CompactNtfsQuickScanResult>(output)
            ?? throw new IOException(
                "O Windows não retornou o resultado do scan NTFS rápido.");
    }

    /// <summary>
    /// Applies a temporary disk identity once per mount cycle. The disk is taken offline and its
    /// partition style is read. For GPT, GptIdentityEditor applies the change and its returned
    /// snapshot is stored; for MBR, the signature is saved and replaced by a random one. The disk
    /// is then brought online and the host storage cache refreshed, so every caller continues with
    /// the volume online.
    /// </summary>
    private async Task EnsureTemporaryIdentityForMountAsync(
        CancellationToken cancellationToken)
    {
        // Either saved value means the temporary identity is already in place, so only the first
        // call after creation or after SetOfflineForCloneAsync does any work.
        if (originalMbrSignature is not null || originalGptIdentity is not null)
            return;
        // Styles other than GPT and MBR, such as RAW, throw. Signature is emitted only for MBR and
        // is null for GPT, matching the nullable TemporaryDiskIdentityInfo.Signature.
        var identityScript =
            "$ErrorActionPreference = 'Stop'\n" +
            $"$path = {PsQuote(Path)}\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'Identidade temporária recusada: o staging foi identificado como sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw 'Identidade temporária recusada: o disco não corresponde ao VHDX.' }\n" +
            "if ([string]$disk.PartitionStyle -notin @('GPT', 'MBR')) { throw \"Layout temporário não reconhecido: $($disk.PartitionStyle)\" }\n" +
            "if (-not $disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $true -ErrorAction Stop }\n" +
            "[pscustomobject]@{\n" +
            "  PartitionStyle = [string]$disk.PartitionStyle\n" +
            "  Signature = if ([string]$disk.PartitionStyle -eq 'MBR') { [uint32]$disk.Signature } else { $null }\n" +
            "} | ConvertTo-Json -Compress";
        var identityOutput = await RunPowerShellAsync(
            identityScript, cancellationToken);
        var identity = JsonSerializer.Deserialize<TemporaryDiskIdentityInfo>(
            identityOutput) ?? throw new InvalidOperationException(
                "O Windows não retornou a identidade do staging.");
        if (identity.PartitionStyle.Equals(
            "GPT", StringComparison.OrdinalIgnoreCase))
        {
            originalGptIdentity = await GptIdentityEditor.ApplyTemporaryIdentityAsync(
                Descriptor, cancellationToken);
        }
        else
        {
            // The original signature is saved before any change so that SetOfflineForCloneAsync
            // can write it back.
            originalMbrSignature = identity.Signature ??
                throw new InvalidOperationException(
                    "O Windows não retornou a assinatura MBR do staging.");
            // Four bytes of a new GUID form the temporary signature; a zero result is replaced
            // with 1, so the applied value is never zero.
            var temporarySignature = BitConverter.ToUInt32(
                Guid.NewGuid().ToByteArray(), 0);
            if (temporarySignature == 0)
                temporarySignature = 1;
            // The script requires the disk to still be offline, as the identity script left it,
            // before changing the signature.
            await RunPowerShellAsync(
                "$ErrorActionPreference = 'Stop'\n" +
                $"$path = {PsQuote(Path)}\n" +
                $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
                "if ($disk.IsBoot -or $disk.IsSystem -or [string]$disk.Location -ne $path -or -not $disk.IsOffline) {\n" +
                "  throw 'A assinatura MBR temporária não pode ser aplicada porque o staging mudou.'\n" +
                "}\n" +
                $"Set-Disk -Number $disk.Number -Signature {
                    temporarySignature.ToString(CultureInfo.InvariantCulture)} -ErrorAction Stop\n" +
                "'OK'",
                cancellationToken);
        }
        // Final step for both styles: the disk comes back online and is rescanned so that later
        // scripts can find its volume.
        await RunPowerShellAsync(
            "$ErrorActionPreference = 'Stop'\n" +
            $"$path = {PsQuote(Path)}\n" +
            $"$disk = Get-Disk -Number {DiskNumber} -ErrorAction Stop\n" +
            "if ($disk.IsBoot -or $disk.IsSystem -or [string]$disk.Location -ne $path) {\n" +
            "  throw 'O staging não pode ser montado porque sua identidade mudou.'\n" +
            "}\n" +
            "if ($disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop }\n" +
            "Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
            "Update-HostStorageCache\n" +
            "'OK'",
            cancellationToken);
    }

    /// <summary>
    /// Chooses the directory for a new image. A configured directory wins and must pass
    /// ValidateStagingVolume. Otherwise, ready fixed NTFS drives with enough space are counted:
    /// none gives the temp-path fallback, one gives that drive, and two or more are ranked by bus
    /// type through PowerShell.
    /// </summary>
    private static async Task<string> SelectStagingRootAsync(
        long requiredFreeBytes,
        CancellationToken cancellationToken)
    {
        var fallback = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "Lorvimex.CloneMaster", "compact-ntfs");
        var requested = Environment.GetEnvironmentVariable(
            StagingDirectoryEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(requested))
        {
            // Environment variables inside the configured value are expanded, and the result is
            // made absolute before validation.
            var selected = System.IO.Path.GetFullPath(
                Environment.ExpandEnvironmentVariables(requested));
            ValidateStagingVolume(selected, requiredFreeBytes);
            return selected;
        }

        // A maioria dos ambientes possui um único NTFS grande. Nesse caso o
        // diretório temporário pode compartilhar a mesma unidade sem qualquer
        // complexidade extra de descoberta de hardware.
        var candidates = DriveInfo.GetDrives()
            .Where(drive =>
            {
                try
                {
                    return drive.IsReady &&
                        drive.DriveType == DriveType.Fixed &&
                        drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase) &&
                        drive.AvailableFreeSpace >= requiredFreeBytes;
                }
                catch (Exception ex) when (ex is IOException or
                                           UnauthorizedAccessException)
                {
                    return false;
                }
            })
            .GroupBy(drive => (
                drive.TotalSize, drive.VolumeLabel, drive.DriveFormat))
            .Select(group => group.FirstOrDefault(drive =>
                RootsEqual(drive.RootDirectory.FullName,
                    System.IO.Path.GetPathRoot(fallback))) ?? group.First())
            .ToArray();
        // Drives that share total size, label and format count as one candidate, preferring the
        // one that holds the temp path. With no candidate left, the fallback is used even if its
        // drive lacks space; CreateAsync then reports the shortage.
        if (candidates.Length == 0)
            return fallback;
        // With one candidate, the fallback directory is kept when that drive is the temp path's
        // drive; otherwise the compact-ntfs folder under that drive's root is used.
        if (candidates.Length == 1)
            return RootsEqual(candidates[0].RootDirectory.FullName,
                System.IO.Path.GetPathRoot(fallback))
                ? fallback
                : System.IO.Path.Combine(candidates[0].RootDirectory.FullName,
                    "Lorvimex.CloneMaster", "compact-ntfs");

        // Com duas ou mais unidades NTFS, o tipo de barramento distingue
        // NVMe/SATA e decide a unidade preferida.
        try
        {
            // Lists each lettered fixed NTFS volume with its root, the bus type of its disk and
            // its free bytes. The result is wrapped in an array, so a single volume still parses
            // as StagingVolumeCandidate[].
            var script =
                "$ErrorActionPreference = 'Stop'\n" +
                "ConvertTo-Json -Compress -InputObject @(Get-Volume -ErrorAction Stop | Where-Object {\n" +
                "    $_.DriveLetter -and [string]$_.FileSystem -eq 'NTFS' -and [string]$_.DriveType -eq 'Fixed'\n" +
                "} | ForEach-Object {\n" +
                "    $volume = $_\n" +
                "    $partition = $volume | Get-Partition -ErrorAction Stop | Select-Object -First 1\n" +
                "    $disk = $partition | Get-Disk -ErrorAction Stop\n" +
                "    [pscustomobject]@{\n" +
                "        Root = ([string]$volume.DriveLetter + ':\\')\n" +
                "        BusType = [string]$disk.BusType\n" +
                "        FreeBytes = [int64]$volume.SizeRemaining\n" +
                "    }\n" +
                "})";
            var output = await RunPowerShellAsync(script, cancellationToken);
            var volumes = JsonSerializer.Deserialize<StagingVolumeCandidate[]>(
                output) ?? [];
            // The roots ranked here come from Get-Volume, not from the DriveInfo list above, which
            // only decided that ranking was needed.
            var best = SelectBestStagingVolume(volumes, requiredFreeBytes,
                System.IO.Path.GetPathRoot(fallback));
            if (best is not null)
                return RootsEqual(best.Root, System.IO.Path.GetPathRoot(fallback))
                    ? fallback
                    : System.IO.Path.Combine(
                        best.Root, "Lorvimex.CloneMaster", "compact-ntfs");
        }
        catch (Exception ex) when (ex is InvalidOperationException or
                                   JsonException or IOException or
                                   UnauthorizedAccessException)
        {
        }
        // Reached when no volume qualifies or when one of the four caught exception types occurs;
        // timeouts and cancellation from RunPowerShellAsync are not caught and propagate.
        return fallback;
    }

    /// <summary>
    /// Collects every existing directory that may hold cached images: the configured directory, the
    /// temp-path fallback and the compact-ntfs folder on each ready fixed NTFS drive. Only
    /// directories that exist are added, and the case-insensitive set drops duplicates when the
    /// same folder is found twice.
    /// </summary>
    private static IEnumerable<string> EnumerateExistingCacheRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var requested = Environment.GetEnvironmentVariable(
            StagingDirectoryEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(requested))
        {
            // An invalid configured path is skipped here instead of throwing;
            // SelectStagingRootAsync resolves it again when a new image is needed.
            string? selected = null;
            try
            {
                selected = System.IO.Path.GetFullPath(
                    Environment.ExpandEnvironmentVariables(requested));
            }
            catch (Exception ex) when (ex is ArgumentException or
                                       NotSupportedException or
                                       PathTooLongException)
            {
            }
            if (!string.IsNullOrWhiteSpace(selected) &&
                Directory.Exists(selected))
                roots.Add(selected);
        }

        var fallback = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "Lorvimex.CloneMaster", "compact-ntfs");
        if (Directory.Exists(fallback))
            roots.Add(System.IO.Path.GetFullPath(fallback));

        // Every ready fixed NTFS root is probed for an existing cache
        // directory; free space is not required to reuse a cache.
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed ||
                    !drive.DriveFormat.Equals("NTFS",
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                var candidate = System.IO.Path.Combine(
                    drive.RootDirectory.FullName,
                    "Lorvimex.CloneMaster", "compact-ntfs");
                if (Directory.Exists(candidate))
                    roots.Add(System.IO.Path.GetFullPath(candidate));
            }
            catch (Exception ex) when (ex is IOException or
                                       UnauthorizedAccessException)
            {
            }
        }
        return roots;
    }

    /// <summary>
    /// Ranks volumes that have at least the required free bytes and a non-blank root: higher bus
    /// score first, then the volume holding the temp path, then more free space. Example: an NVMe
    /// volume with 50 GB free beats a SATA temp-path volume with 200 GB free, while two NVMe
    /// volumes are decided by the temp-path match before free space.
    /// </summary>
    internal static StagingVolumeCandidate? SelectBestStagingVolume(
        IEnumerable<StagingVolumeCandidate> candidates,
        long requiredFreeBytes,
        string? fallbackRoot)
        => candidates
            .Where(candidate => candidate.FreeBytes >= requiredFreeBytes &&
                                !string.IsNullOrWhiteSpace(candidate.Root))
            .OrderByDescending(candidate => BusScore(candidate.BusType))
            .ThenByDescending(candidate => RootsEqual(
                candidate.Root,
                fallbackRoot))
            .ThenByDescending(candidate => candidate.FreeBytes)
            .FirstOrDefault();

    /// <summary>
    /// Case-insensitive mapping from the Storage BusType name to a rank; unlisted types such as USB
    /// get 100.
    /// </summary>
    private static int BusScore(string busType) =>
        busType.ToUpperInvariant() switch
        {
            "NVME" => 400,
            "SATA" or "SAS" or "RAID" => 300,
            "SCM" => 250,
            "ATA" => 200,
            _ => 100
        };

    /// <summary>
    /// Compares two roots as absolute paths without trailing separators, ignoring case, so "D:\"
    /// equals "d:\". A null or blank right side is never equal.
    /// </summary>
    private static bool RootsEqual(string left, string? right) =>
        !string.IsNullOrWhiteSpace(right) &&
        System.IO.Path.GetFullPath(left).TrimEnd(
                System.IO.Path.DirectorySeparatorChar)
            .Equals(System.IO.Path.GetFullPath(right).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used only for the configured directory. It throws IOException when the path has no root,
    /// when the drive is not a ready fixed NTFS drive, or when free space is below the requirement.
    /// </summary>
    private static void ValidateStagingVolume(
        string path,
        long requiredFreeBytes)
    {
        var root = System.IO.Path.GetPathRoot(path);
        if (string.IsNullOrWhiteSpace(root))
            throw new IOException(
                $"O diretório configurado em {StagingDirectoryEnvironmentVariable} " +
                "não possui uma unidade válida.");
        var drive = new DriveInfo(root);
        if (!drive.IsReady || drive.DriveType != DriveType.Fixed ||
            !drive.DriveFormat.Equals(
                "NTFS", StringComparison.OrdinalIgnoreCase))
            throw new IOException(
                $"O diretório configurado em {StagingDirectoryEnvironmentVariable} " +
                "deve usar uma unidade fixa NTFS pronta.");
        if (drive.AvailableFreeSpace < requiredFreeBytes)
            throw new IOException(
                $"O diretório configurado em {StagingDirectoryEnvironmentVariable} " +
                "não possui espaço livre suficiente.");
    }

    /// <summary>
    /// A second call returns at once. The image is always detached, and the image and marker are
    /// deleted unless preserveOnDispose is set; the synchronous deletes run on the thread pool.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
            return;
        disposed = true;
        // Detaching first releases the file so that the deletes below can succeed.
        await TryDismountAsync(Path);
        if (!preserveOnDispose)
        {
            await Task.Run(() =>
            {
                TryDeleteOwnedFile(stagingRoot, Path);
                TryDeleteOwnedFile(stagingRoot, Path + ".ready");
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Mounts a cached image without a drive letter if it is not already attached, checks that the
    /// disk is this image and not a boot or system disk, and leaves it offline. Only a positive
    /// size is checked here; CreateAsync compares the size with the source length.
    /// </summary>
    private static async Task<StagingDiskInfo> AttachExistingAsync(
        string path,
        CancellationToken cancellationToken)
    {
        var script =
            "$ErrorActionPreference = 'Stop'\n" +
            $"$path = {PsQuote(path)}\n" +
            "$image = Get-DiskImage -ImagePath $path -ErrorAction SilentlyContinue\n" +
            "if (-not $image -or -not $image.Attached) {\n" +
            "  Mount-DiskImage -ImagePath $path -NoDriveLetter -ErrorAction Stop | Out-Null\n" +
            "  $image = Get-DiskImage -ImagePath $path -ErrorAction Stop\n" +
            "}\n" +
            "$disk = $image | Get-Disk -ErrorAction Stop\n" +
            "if (-not $disk) { throw 'O módulo Storage não retornou o disco do cache compacto.' }\n" +
            "if ($disk.IsBoot -or $disk.IsSystem) { throw 'O cache compacto foi identificado incorretamente como disco de sistema.' }\n" +
            "if ([string]$disk.Location -ne $path) { throw \"O disco do cache não corresponde ao VHDX: $($disk.Location)\" }\n" +
            "if (-not $disk.IsOffline) {\n" +
            "  Set-Disk -Number $disk.Number -IsOffline $true -ErrorAction Stop\n" +
            "  $disk = Get-Disk -Number $disk.Number -ErrorAction Stop\n" +
            "}\n" +
            "$drive = Get-CimInstance Win32_DiskDrive -Filter \"Index = $($disk.Number)\" -ErrorAction SilentlyContinue | Select-Object -First 1\n" +
            "[pscustomobject]@{\n" +
            "  Path = $path\n" +
            "  DiskNumber = [int]$disk.Number\n" +
            "  Size = [int64]$disk.Size\n" +
            "  LogicalSectorSize = [int]$disk.LogicalSectorSize\n" +
            "  PhysicalSectorSize = [int]$disk.PhysicalSectorSize\n" +
            "  PnpDeviceId = if ($drive) { [string]$drive.PNPDeviceID } else { '' }\n" +
            "} | ConvertTo-Json -Compress";
        var output = await RunPowerShellAsync(script, cancellationToken);
        var info = JsonSerializer.Deserialize<StagingDiskInfo>(output)
            ?? throw new InvalidOperationException(
                "O Windows não retornou os dados do cache compacto.");
        if (!System.IO.Path.GetFullPath(info.Path).Equals(
                System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) ||
            info.DiskNumber < 0 || info.Size <= 0)
            throw new InvalidOperationException(
                "O cache compacto retornou uma identidade inesperada.");
        return info;
    }

    /// <summary>
    /// Runs a script in a separate PowerShell process and returns its trimmed stdout. The limit
    /// defaults to PowerShellOperationTimeout, and a caller may pass a longer one. A nonzero exit
    /// code or blank stdout throws InvalidOperationException with the decoded stderr, which is why
    /// every script ends by writing 'OK' or JSON.
    /// </summary>
    internal static async Task<string> RunPowerShellAsync(
        string script,
        CancellationToken cancellationToken,
        TimeSpan? operationTimeout = null)
    {
        using var process = new Process();
        var timeoutDuration = operationTimeout ?? PowerShellOperationTimeout;
        // The timer and the caller's token are linked; the catch filters below tell the two apart.
        using var timeout = new CancellationTokenSource(timeoutDuration);
        using var linkedCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeout.Token);
        // -EncodedCommand takes base64 of the UTF-16LE script text, which Encoding.Unicode
        // produces, so the script never needs quoting on the command line.
        var encoded = Convert.ToBase64String(
            Encoding.Unicode.GetBytes(script));
        process.StartInfo = new ProcessStartInfo
        {
            FileName = WindowsProcessPaths.PowerShell,
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass " +
                        "-EncodedCommand " + encoded,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = !WinPeCreationService.IsRunningInWindowsPe(),
            WindowStyle = ProcessWindowStyle.Hidden
        };
        process.Start();
        // EncodedCommand passa o script completo na linha de comando. Ao
        // fechar imediatamente stdin, um comando interativo inadvertido falha
        // por EOF em vez de aguardar uma resposta que a interface jamais verá.
        process.StandardInput.Close();
        // Both streams are read before waiting for exit, so the child cannot stall on a full
        // output pipe.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(
                linkedCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested &&
                  timeout.IsCancellationRequested)
        {
            // Reached only when the timer fired and the caller did not cancel. The process tree is
            // killed, and stderr gets up to two seconds to finish so that its last message can be
            // appended to the TimeoutException.
            TryKillProcessTree(process);
            await Task.WhenAny(errorTask, Task.Delay(
                TimeSpan.FromSeconds(2))).ConfigureAwait(false);
            var lastMessage = errorTask.IsCompletedSuccessfully
                ? PowerShellErrorFormatter.Decode(errorTask.Result).Trim()
                : "";
            throw new TimeoutException(
                $"O provedor de armazenamento não concluiu o staging NTFS em {
                    timeoutDuration.TotalMinutes:0} minutos." +
                (string.IsNullOrWhiteSpace(lastMessage)
                    ? ""
                    : " Última etapa: " + lastMessage));
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation, including the short token supplied by TryDismountAsync, kills
            // the process tree and rethrows the OperationCanceledException unchanged.
            TryKillProcessTree(process);
            throw;
        }
        var output = await outputTask.ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(error)
                    ? "O provedor de armazenamento não concluiu o staging NTFS."
                    : PowerShellErrorFormatter.Decode(error));
        return output.Trim();
    }

    /// <summary>
    /// Kill failures are swallowed so that the cancellation or timeout exception is the one that
    /// surfaces.
    /// </summary>
    private static void TryKillProcessTree(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            // O processo pode terminar entre HasExited e Kill.
        }
    }

    /// <summary>
    /// JSON target for the CreateAsync and AttachExistingAsync scripts; property names match the
    /// keys those scripts print.
    /// </summary>
    private sealed class StagingDiskInfo
    {
        public string Path { get; set; } = "";
        public int DiskNumber { get; set; }
        public long Size { get; set; }
        public int LogicalSectorSize { get; set; }
        public int PhysicalSectorSize { get; set; }
        public string PnpDeviceId { get; set; } = "";
    }

    private sealed class ResizedPartitionInfo
    {
        public long Size { get; set; }
        public long Offset { get; set; }
    }

    /// <summary>
    /// Partition style and MBR signature printed by the identity script in
    /// EnsureTemporaryIdentityForMountAsync.
    /// </summary>
    private sealed class TemporaryDiskIdentityInfo
    {
        public string PartitionStyle { get; set; } = "";
        public uint? Signature { get; set; }
    }

    /// <summary>
    /// Sizes reported by Get-PartitionSupportedSize in QueryMinimumSafeDiskSizeAsync; the maximum
    /// is read but not used in the calculation.
    /// </summary>
    private sealed class SupportedNtfsSizeInfo
    {
        public long Offset { get; set; }
        public long OriginalPartitionSize { get; set; }
        public long MinimumPartitionSize { get; set; }
        public long MaximumPartitionSize { get; set; }
    }

    /// <summary>
    /// Passed by reference to OpenVirtualDisk, so its field order forms the layout the native call
    /// reads.
    /// </summary>
    private struct VirtualStorageType
    {
        public uint DeviceId;
        public Guid VendorId;
    }

    /// <summary>
    /// Detach attempt whose PowerShell step never throws. The native detach runs on the thread pool
    /// and is awaited only if it finishes within five seconds; otherwise it is left running. A
    /// PowerShell loop then confirms or performs the detach.
    /// </summary>
    private static async Task TryDismountAsync(string path)
    {
        // O destaque nativo via virtdisk é tentado primeiro, limitado a cinco
        // segundos, antes da confirmação pelo provedor Storage do PowerShell.
        // Um disco offline no Disk Management também impede a recriação do
        // arquivo, porque o conector de armazenamento mantém uma alça aberta.
        var nativeDetach = Task.Run(() => TryDetachVirtualDiskNative(path));
        if (await Task.WhenAny(nativeDetach,
            Task.Delay(TimeSpan.FromSeconds(5))) == nativeDetach)
            await nativeDetach;

        try
        {
            // Up to 24 tries, each followed by a 250 ms pause. It returns 'OK' as soon as the
            // image is missing or not attached, and throws only if the image is still attached
            // after the last try.
            var script =
                "$ErrorActionPreference = 'Stop'\n" +
                $"$path = {PsQuote(path)}\n" +
                "for ($attempt = 0; $attempt -lt 24; $attempt++) {\n" +
                "  $image = Get-DiskImage -ImagePath $path -ErrorAction SilentlyContinue\n" +
                "  if (-not $image -or -not $image.Attached) { 'OK'; return }\n" +
                "  try { Dismount-DiskImage -ImagePath $path -ErrorAction Stop }\n" +
                "  catch { Start-Sleep -Milliseconds 250; continue }\n" +
                "  Start-Sleep -Milliseconds 250\n" +
                "}\n" +
                "$image = Get-DiskImage -ImagePath $path -ErrorAction SilentlyContinue\n" +
                "if ($image -and $image.Attached) { throw 'O provedor Storage não concluiu o destaque do VHDX temporário.' }\n" +
                "'OK'";
            // This 12-second token is passed as the caller token, so on expiry RunPowerShellAsync
            // rethrows OperationCanceledException rather than its own TimeoutException; the catch
            // below absorbs either.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await RunPowerShellAsync(script, timeout.Token);
        }
        catch
        {
            // O destaque nativo pode ter removido o disco mesmo sem confirmação
            // do PowerShell. Uma falha cosmética não deve esconder o resultado
            // da cópia.
        }
    }

    /// <summary>
    /// Returns false without calling native code when not on Windows or when the file does not
    /// exist; otherwise it returns true only if both the open and the detach return zero.
    /// </summary>
    private static bool TryDetachVirtualDiskNative(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
            return false;
        // The device type is chosen by file extension: 2 for .vhd, 3 for anything else, including
        // .vhdx.
        var storageType = new VirtualStorageType
        {
            DeviceId = System.IO.Path.GetExtension(path).Equals(
                ".vhd", StringComparison.OrdinalIgnoreCase) ? 2u : 3u,
            VendorId = new Guid("EC984AEC-A0F9-47E9-901F-71415A66345B")
        };
        var openResult = OpenVirtualDisk(ref storageType,
            System.IO.Path.GetFullPath(path), VirtualDiskAccessDetach,
            0, 0, out var handle);
        // A failed open can still yield a handle object, so it is disposed before returning false.
        if (openResult != 0 || handle.IsInvalid)
        {
            handle.Dispose();
            return false;
        }
        using (handle)
            return DetachVirtualDisk(handle, 0, 0) == 0;
    }

    /// <summary>
    /// Deletes path only when its absolute form lies under root; all errors are swallowed.
    /// </summary>
    private static void TryDeleteOwnedFile(string root, string path)
    {
        try
        {
            // Appending one separator after trimming makes the prefix test exact. With root
            // D:\work\compact-ntfs, the file D:\work\compact-ntfs\a.vhdx matches and
            // D:\work\compact-ntfs-old\a.vhdx does not.
            var fullRoot = System.IO.Path.GetFullPath(root)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            var full = System.IO.Path.GetFullPath(path);
            if (full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(full))
                File.Delete(full);
        }
        catch
        {
            // Limpeza de staging nunca deve mascarar o resultado da cópia.
        }
    }

    /// <summary>
    /// Builds a single-quoted PowerShell literal, in which only an apostrophe needs escaping, by
    /// doubling it: it's becomes 'it''s'. Every path and chkdsk switch spliced into the scripts
    /// goes through it.
    /// </summary>
    private static string PsQuote(string value) =>
        "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Accepts exactly 32 characters drawn from 0-9 and a-f.
    /// </summary>
    private static bool IsSafeCacheKey(string value) =>
        value.Length == 32 &&
        value.All(character => character is (>= 'a' and <= 'f') or (>= '0' and <= '9'));

    /// <summary>
    /// Ranks cached images in root by the last write time of their .ready markers, newest first.
    /// The image at keepPath is skipped and not counted. A marker is deleted only after its image
    /// is gone, so an image that could not be deleted keeps its marker.
    /// </summary>
    private static void PruneOldCaches(string root, string keepPath, int maximumCaches)
    {
        try
        {
            var keep = System.IO.Path.GetFullPath(keepPath);
            var ordered = Directory.GetFiles(root, "cache-*.vhdx.ready")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToArray();
            // Example with maximumCaches 2: the first other marker sees retained 0, passes 0 < 1
            // and is kept; the second sees 1 and is deleted, as is every later one.
            var retained = 0;
            foreach (var ready in ordered)
            {
                // Strips the ".ready" suffix to get the image path that the marker belongs to.
                var image = ready[..^".ready".Length];
                if (System.IO.Path.GetFullPath(image).Equals(keep, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Além da imagem atual, mantém as maximumCaches - 1 imagens
                // mais recentes.
                if (retained++ < maximumCaches - 1)
                    continue;
                TryDeleteOwnedFile(root, image);
                if (!File.Exists(image))
                    TryDeleteOwnedFile(root, ready);
            }
        }
        catch
        {
            // Falha do GC é cosmética; nunca interfere na cópia.
        }
    }

    /// <summary>
    /// Bumps the marker's last write time so that PruneOldCaches ranks the reused image among the
    /// newest.
    /// </summary>
    private static void TryTouchFile(string path)
    {
        try
        {
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        catch
        {
            // The marker remains valid even if the platform rejects timestamp
            // updates. Compatibility is preserved by the key and file checks.
        }
    }
}
#pragma warning restore CA1060, CA1416
