/*
 * Maps the BitLocker partitions of a physical source disk to the unlocked NTFS volumes that
 * Windows exposes, so reads of those byte ranges return decrypted data.
 * ResolveUnlockedPartitionsAsync selects the BitLocker partitions from the disk metadata and
 * enumerates every system volume off the calling thread. It then has MatchMappings pair each
 * partition with exactly one NTFS volume whose single extent starts at the partition's offset on
 * the same disk number. A volume becomes a candidate only after its disk extents are read with
 * DeviceIoControl and its NTFS state is checked, both by the reported file system name and by the
 * boot sector read through the volume. Any partition left unpaired aborts the resolution rather
 * than falling back to raw reads.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using GallaRia.Engine;

namespace GallaRia.Services;

internal static class WindowsBitLockerReadMapper
{
    /// <summary>
    /// FindFirstVolume signals failure with this handle value rather than a null pointer, so the
    /// result is compared against it.
    /// </summary>
    private static readonly IntPtr InvalidHandleValue = new(-1);
    private const uint GenericRead = 0x80000000;
    private const uint ShareRead = 0x00000001;
    /// <summary>
    /// All three share flags are requested so a volume that is already open and in use elsewhere
    /// can still be opened for reading.
    /// </summary>
    private const uint ShareWrite = 0x00000002;
    private const uint ShareDelete = 0x00000004;
    private const uint OpenExisting = 3;
    private const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;
    private const int ErrorNoMoreFiles = 18;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstVolume(
        [Out] StringBuilder volumeName,
        int bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextVolume(
        IntPtr findVolume,
        [Out] StringBuilder volumeName,
        int bufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindVolumeClose(IntPtr findVolume);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device,
        uint controlCode,
        IntPtr inputBuffer,
        int inputBufferSize,
        byte[] outputBuffer,
        int outputBufferSize,
        out int bytesReturned,
        IntPtr overlapped);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder fileSystemNameBuffer,
        int fileSystemNameSize);

    internal static async Task<LorvimexDeviceDescriptor> ResolveUnlockedPartitionsAsync(
        LorvimexDeviceDescriptor descriptor,
        BrdxMetadata physicalMetadata,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Ordering by offset makes mappings and the reported missing partition follow disk order.
        var encryptedPartitions = physicalMetadata.Partitions
            .Where(partition => partition.FileSystem == LorvimexFileSystemKind.BitLocker)
            .OrderBy(partition => partition.Offset)
            .ToArray();
        if (encryptedPartitions.Length == 0)
            return descriptor;

        // This platform check runs only when at least one BitLocker partition exists; disks
        // without one return unchanged on any platform.
        if (!OperatingSystem.IsWindows() || !descriptor.IsPhysical)
        {
            throw new PlatformNotSupportedException(
                "O backup Smart de BitLocker requer a visão de volume desbloqueada do Windows ou WinPE.");
        }

        var diskNumber = ParseDiskNumber(descriptor);
        // Volume enumeration is blocking native I/O, so it runs on the thread pool; cancellation
        // is checked once per volume inside the loop.
        var candidates = await Task.Run(
            () => EnumerateUnlockedNtfsVolumes(cancellationToken),
            cancellationToken);
        var mappings = MatchMappings(
            descriptor,
            diskNumber,
            encryptedPartitions,
            candidates);

        // MatchMappings silently skips partitions with zero or several matching volumes, so a
        // count mismatch is how an unpaired partition is detected here.
        if (mappings.Count != encryptedPartitions.Length)
        {
            var mappedPartitions = mappings
                .Select(mapping => mapping.PartitionNumber)
                .ToHashSet();
            var missing = encryptedPartitions
                .First(partition => !mappedPartitions.Contains(partition.Number));
            throw new InvalidOperationException(
                $"A partição {missing.Number} usa BitLocker, mas não está desbloqueada como NTFS. " +
                "Desbloqueie o volume no Windows/WinPE e tente novamente. O CloneMaster não fará fallback RAW integral automaticamente.");
        }

        foreach (var mapping in mappings)
        {
            log?.Invoke(
                $"BitLocker Smart: partição {mapping.PartitionNumber} será lida pela visão NTFS " +
                $"descriptografada {mapping.Path}; offset físico={mapping.DiskOffset}; tamanho={mapping.Length}.");
        }

        // The with-expression yields a new descriptor whose ReadMappings are replaced; the input
        // descriptor is left as it was.
        return descriptor with { ReadMappings = mappings };
    }

    internal static IReadOnlyList<LorvimexReadMapping> MatchMappings(
        LorvimexDeviceDescriptor descriptor,
        int diskNumber,
        IReadOnlyList<LorvimexPartitionMetadata> encryptedPartitions,
        IReadOnlyList<UnlockedVolumeCandidate> candidates)
    {
        var mappings = new List<LorvimexReadMapping>(encryptedPartitions.Count);
        foreach (var partition in encryptedPartitions)
        {
            // A candidate qualifies only if it is NTFS and has exactly one extent on the same disk
            // that starts at the partition offset and is at least as long as the partition. For
            // example, a partition at offset 1048576 with length 500000000 matches a single extent
            // at 1048576 of length 500000000 or more. A volume spanning several extents never
            // matches.
            var matches = candidates
                .Where(candidate =>
                    candidate.IsNtfs &&
                    candidate.Extents.Count == 1 &&
                    candidate.Extents[0].DiskNumber == diskNumber &&
                    candidate.Extents[0].StartingOffset == partition.Offset &&
                    candidate.Extents[0].Length >= partition.Length)
                .ToArray();
            // Two volumes claiming the same start would be ambiguous, so the partition is left
            // unmapped rather than guessed.
            if (matches.Length != 1)
                continue;

            var candidate = matches[0];
            // Geometry is validated only after a unique match. Writing the bound as a subtraction
            // avoids overflowing Offset plus Length. For example, on a 1000-byte disk a partition
            // at 900 of length 200 fails because 900 > 800.
            if (partition.Offset < 0 ||
                partition.Length <= 0 ||
                partition.Offset > descriptor.Length - partition.Length)
            {
                throw new InvalidDataException(
                    $"A geometria da partição BitLocker {partition.Number} ultrapassa o disco selecionado.");
            }

            // SourceOffset 0 means the partition's first byte is read from the first byte of the
            // unlocked volume device.
            mappings.Add(new LorvimexReadMapping
            {
                DiskOffset = partition.Offset,
                Length = partition.Length,
                Path = candidate.DevicePath,
                SourceOffset = 0,
                PartitionNumber = partition.Number
            });
        }

        return mappings;
    }

    internal sealed record UnlockedVolumeCandidate(
        string DevicePath,
        bool IsNtfs,
        IReadOnlyList<VolumeDiskExtent> Extents);

    internal sealed record VolumeDiskExtent(
        int DiskNumber,
        long StartingOffset,
        long Length);

    private static IReadOnlyList<UnlockedVolumeCandidate> EnumerateUnlockedNtfsVolumes(
        CancellationToken cancellationToken)
    {
        var candidates = new List<UnlockedVolumeCandidate>();
        // FindFirstVolume and FindNextVolume write a volume GUID path ending in a backslash into
        // this buffer.
        var volumeName = new StringBuilder(1024);
        var handle = FindFirstVolume(volumeName, volumeName.Capacity);
        if (handle == InvalidHandleValue)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "O Windows não conseguiu enumerar os volumes.");
        }

        try
        {
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                var volumePath = volumeName.ToString();
                // Without the trailing backslash, CreateFile opens the volume device itself rather
                // than its root directory; the untrimmed path is kept because GetVolumeInformation
                // expects a root path ending in a backslash.
                var devicePath = volumePath.TrimEnd('\\');
                try
                {
                    var extents = ReadDiskExtents(devicePath);
                    // Extents are read before the NTFS check, so a volume whose extents cannot be
                    // read is dropped even if it is NTFS; non-NTFS volumes are still recorded with
                    // IsNtfs false.
                    var isNtfs = TryValidateUnlockedNtfs(volumePath, devicePath);
                    candidates.Add(new UnlockedVolumeCandidate(
                        devicePath,
                        isNtfs,
                        extents));
                }
                catch (Exception exception) when (
                    exception is Win32Exception or
                    IOException or
                    UnauthorizedAccessException)
                {
                    // Alguns volumes ocultos são somente leitura ou inacessíveis por ACL.
                }

                // The buffer is reset before FindNextVolume writes the next name, and its capacity
                // is restored because that capacity is passed as the buffer length.
                volumeName.Clear();
                volumeName.EnsureCapacity(1024);
            }
            while (FindNextVolume(handle, volumeName, volumeName.Capacity));

            // FindNextVolume returns false both at the normal end and on failure; only
            // ErrorNoMoreFiles marks a completed enumeration.
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNoMoreFiles)
            {
                throw new Win32Exception(
                    error,
                    "A enumeração de volumes foi interrompida.");
            }
        }
        finally
        {
            // The search handle is closed on every exit path, including cancellation and Win32
            // errors.
            FindVolumeClose(handle);
        }

        return candidates;
    }

    private static bool TryValidateUnlockedNtfs(string volumePath, string devicePath)
    {
        var volumeNameBuilder = new StringBuilder(64);
        // The builder receives the file system name; passing a null volume label buffer with size
        // zero skips the label.
        if (!GetVolumeInformation(
                volumePath,
                null,
                0,
                out _,
                out _,
                out _,
                volumeNameBuilder,
                volumeNameBuilder.Capacity) ||
            !volumeNameBuilder.ToString().Equals("NTFS", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        using var handle = CreateReadHandle(devicePath);
        var boot = new byte[512];
        // The reported name alone is not enough: the first 512 bytes read through the volume must
        // carry the NTFS OEM identifier at bytes 3 to 10, which confirms the device returns
        // decrypted data. A short read also returns false.
        return RandomAccess.Read(handle, boot, 0) == boot.Length &&
               boot.AsSpan(3, 8).SequenceEqual("NTFS    "u8);
    }

    private static IReadOnlyList<VolumeDiskExtent> ReadDiskExtents(string devicePath)
    {
        using var handle = CreateReadHandle(devicePath);
        var buffer = new byte[4096];
        int bytesReturned;
        if (!DeviceIoControl(
                handle,
                IoctlVolumeGetVolumeDiskExtents,
                IntPtr.Zero,
                0,
                buffer,
                buffer.Length,
                out bytesReturned,
                IntPtr.Zero))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "Não foi possível mapear o volume " + devicePath + " ao disco físico.");
        }
        // At least eight bytes are required, enough for the extent count and its padding before
        // the first entry.
        if (bytesReturned < 8)
        {
            throw new InvalidDataException("O Windows retornou extents inválidos para " + devicePath + ".");
        }

        // The buffer holds a 32-bit extent count, then 24-byte entries starting at byte 8, each
        // with the disk number at +0, the starting offset at +8 and the length at +16. For
        // example, a count of 2 needs 8 + 48 = 56 bytes returned.
        var extentCount = BinaryPrimitives.ReadInt32LittleEndian(buffer);
        var offset = 8;
        var extentSize = 24;
        // The checked multiply throws on overflow instead of wrapping past the bound. A count of
        // zero or less, or entries extending past the returned bytes, is rejected.
        if (extentCount <= 0 || offset + checked(extentCount * extentSize) > bytesReturned)
        {
            throw new InvalidDataException("A lista de extents do volume " + devicePath + " é inválida.");
        }

        var result = new List<VolumeDiskExtent>(extentCount);
        for (var index = 0; index < extentCount; index++)
        {
            var entryOffset = offset + (index * extentSize);
            var diskNumber = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(entryOffset, 4));
            var startOffset = entryOffset + 8;
            var startingOffset = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(startOffset, 8));
            var length = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(startOffset + 8, 8));
            result.Add(new VolumeDiskExtent(diskNumber, startingOffset, length));
        }

        return result;
    }

    private static SafeFileHandle CreateReadHandle(string devicePath)
    {
        // The handle is opened read-only with no special flags, and the caller owns and disposes
        // it.
        var handle = CreateFile(
            devicePath,
            GenericRead,
            ShareRead | ShareWrite | ShareDelete,
            IntPtr.Zero,
            OpenExisting,
            0,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "Não foi possível abrir " + devicePath + ".");
        }

        return handle;
    }

    /// <summary>
    /// For example, an Id of "PhysicalDrive3" yields disk 3, with the prefix matched
    /// case-insensitively; any other form, or a negative number, throws.
    /// </summary>
    private static int ParseDiskNumber(LorvimexDeviceDescriptor descriptor)
    {
        const string Prefix = "PhysicalDrive";
        if (descriptor.Id.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(descriptor.Id[Prefix.Length..], out var diskNumber) &&
            diskNumber >= 0)
        {
            return diskNumber;
        }

        throw new InvalidOperationException("A identidade física da origem BitLocker é inválida.");
    }
}
