/*
 * Builds the list of physical disks by enumerating the present disk device interfaces, opening
 * each one with no access rights and reading fixed Windows structures returned by DeviceIoControl.
 * ListBasicDisks first maps every fixed or removable drive letter to the disk numbers behind its
 * extents. That map marks the disk holding the Windows system directory and the disk holding the
 * app's drive. It then fills one DiskInfo per disk from descriptor, alignment, geometry, layout
 * and attribute queries; a failed query gives a null buffer and blank or default fields, not an
 * exception.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using GallaRia.Models;
using Microsoft.Win32.SafeHandles;

namespace GallaRia.Services;

/// <summary>
/// Lists the physical disks straight from the storage stack (the disk device interfaces and DeviceIoControl), so the
/// list appears even when WMI or the Storage service hang. Windows only; the byte layouts are read by pure helpers.
/// </summary>
internal static class WindowsNativeDiskInventory
{
    /// <summary>
    /// Only ReadNvmeHealthLog requests read and write rights; every other handle here is opened
    /// with access 0.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    /// <summary>
    /// Sharing both read and write lets the open proceed while other processes already hold the
    /// disk or volume open.
    /// </summary>
    private const uint ShareReadWrite = 0x00000003;
    private const uint OpenExisting = 3;
    private const uint IoctlStorageGetDeviceNumber = 0x002D1080;
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const uint IoctlDiskGetDriveGeometryEx = 0x000700A0;
    private const uint IoctlDiskGetDriveLayoutEx = 0x00070050;
    private const uint IoctlDiskGetDiskAttributes = 0x000700F0;
    private const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;
    private const int StorageDeviceProperty = 0;
    private const int StorageAccessAlignmentProperty = 6;
    private const int StorageDeviceProtocolSpecificProperty = 50;
    private static Guid DiskInterfaceClass = new("53F56307-B6BF-11D0-94F2-00A0C91EFB8B");

    internal sealed record DiskAttributes(bool Offline, bool ReadOnly);

    internal sealed record DeviceDescriptor(string Vendor, string Product, string Serial, int BusType);

    /// <summary>
    /// One drive letter's volume: the disk numbers its extents lie on (a spanned volume lists
    /// several), its file system name and its used bytes. The name is empty and the bytes are 0
    /// when the drive was not ready.
    /// </summary>
    private sealed record VolumeMapping(char Letter, int[] Disks, string FileSystem, long UsedBytes);

    public static Task<IReadOnlyList<DiskInfo>> ListBasicDisksAsync(string appHostLetter, CancellationToken cancellationToken = default)
        => Task.Run(() => ListBasicDisks(appHostLetter, cancellationToken), cancellationToken);

    /// <summary>
    /// Maps the STORAGE_BUS_TYPE value read from the device descriptor to a display name; 0, 20 and
    /// above all give Unknown.
    /// </summary>
    internal static string ConvertBusType(int busType) => busType switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "1394",
        5 => "SSA",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        14 => "Virtual",
        15 => "File Backed Virtual",
        16 => "Storage Spaces",
        17 => "NVMe",
        18 => "SCM",
        19 => "UFS",
        _ => "Unknown"
    };

    /// <summary>
    /// When the running Windows could not be mapped to a disk, disk 0 stays protected; WinPE runs from RAM (X:), so
    /// its system letter says nothing about the physical disks.
    /// </summary>
    internal static bool ShouldProtectUnmappedSystemDisk(bool isWinPe, bool protectionMappingAvailable, int number)
        => !isWinPe && !protectionMappingAvailable && number == 0;

    /// <summary>True when PhysicalDrive<paramref name="diskNumber"/> is still the device with this PnP id and capacity.</summary>
    internal static bool MatchesCurrentPhysicalDisk(int diskNumber, string expectedPnpDeviceId, long expectedSizeBytes)
    {
        // Decides on the first interface that reports this disk number; no later interface is
        // tried.
        foreach (var path in EnumerateDiskInterfaces())
        {
            // Interfaces that fail to open or report no disk number are skipped.
            using var handle = Open(path, 0);
            if (handle.IsInvalid || QueryDeviceNumber(handle) != diskNumber)
            {
                continue;
            }

            // A non-positive expected size skips the capacity check, so only the PnP id must
            // match; for example, expected 0 with the same id gives true whatever size the disk
            // reports.
            return InstanceIdFromInterfacePath(path).Equals(expectedPnpDeviceId.Trim(), StringComparison.OrdinalIgnoreCase)
                && (expectedSizeBytes <= 0 || QueryDiskSize(handle) == expectedSizeBytes);
        }

        return false;
    }

    /// <summary>The NVMe SMART / Health Information log (page 02h) of a disk, or null when the driver does not answer.</summary>
    internal static byte[]? ReadNvmeHealthLog(int diskNumber)
    {
        // A failed open returns null instead of throwing.
        using var handle = Open($@"\\.\PhysicalDrive{diskNumber}", GenericRead | GenericWrite);
        if (handle.IsInvalid)
        {
            return null;
        }

        // Input is an 8-byte property query (id, then a zero query type), a 40-byte
        // protocol-specific block and 512 bytes for the page, for a total of 560.
        const int header = 8;
        const int protocolData = 40;
        var input = new byte[header + protocolData + 512];
        BinaryPrimitives.WriteInt32LittleEndian(input.AsSpan(0), StorageDeviceProtocolSpecificProperty);
        BinaryPrimitives.WriteInt32LittleEndian(input.AsSpan(header), 3);
        BinaryPrimitives.WriteInt32LittleEndian(input.AsSpan(header + 4), 2);
        BinaryPrimitives.WriteInt32LittleEndian(input.AsSpan(header + 8), 2);
        // The data offset (40, counted from the block start) and the length (512) tell the driver
        // where to put the page, which lands at byte 48 of the buffer.
        BinaryPrimitives.WriteInt32LittleEndian(input.AsSpan(header + 16), protocolData);
        BinaryPrimitives.WriteInt32LittleEndian(input.AsSpan(header + 20), 512);
        // Output is sized like the input, so the returned block and the 512-byte data fit at the
        // same offsets.
        var output = new byte[input.Length];
        if (!DeviceIoControl(handle, IoctlStorageQueryProperty, input, input.Length, output, output.Length, out var returned, IntPtr.Zero))
        {
            return null;
        }

        // Offset and length are read back from the reply; the offset is relative to the block,
        // hence the added header. For example, offset 40 gives dataStart 48, and 48 + 512 = 560
        // must not exceed the bytes returned.
        var dataStart = header + BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(header + 16));
        var dataLength = BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(header + 20));
        // A short length or a reply that ends before the page gives null instead of a partial log.
        return dataLength >= 512 && dataStart + 512 <= returned ? output.AsSpan(dataStart, 512).ToArray() : null;
    }

    /// <summary>`\\?\usbstor#disk&amp;ven_x#123&amp;0#{guid}` → `USBSTOR\DISK&amp;VEN_X\123&amp;0` (the PNPDeviceID WMI shows).</summary>
    internal static string InstanceIdFromInterfacePath(string interfacePath)
    {
        var path = interfacePath.Trim();
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            path = path[4..];
        }

        // Searching from the end keeps every earlier # segment; only the final #{ starts the
        // interface class GUID.
        var guidStart = path.LastIndexOf("#{", StringComparison.Ordinal);
        if (guidStart >= 0)
        {
            path = path[..guidStart];
        }

        // Uppercase output still gets compared case-insensitively in MatchesCurrentPhysicalDisk.
        return path.Replace('#', '\\').ToUpperInvariant();
    }

    /// <summary>Reads a STORAGE_DEVICE_DESCRIPTOR: vendor, product and serial strings by offset, and the bus type.</summary>
    internal static DeviceDescriptor? ParseDeviceDescriptor(ReadOnlySpan<byte> buffer)
    {
        // Buffers under 36 bytes yield null, which ListBasicDisks turns into the fallback model,
        // an Unknown bus and a blank serial.
        if (buffer.Length < 36)
        {
            return null;
        }

        // Each string field stores a byte offset into this same buffer. An offset of 0, a negative
        // one or one past the end means the string is absent; otherwise the text runs to the first
        // NUL or to the buffer end.
        static string Text(ReadOnlySpan<byte> buffer, int fieldOffset)
        {
            var offset = BinaryPrimitives.ReadInt32LittleEndian(buffer[fieldOffset..]);
            if (offset <= 0 || offset >= buffer.Length)
            {
                return "";
            }

            var text = buffer[offset..];
            var end = text.IndexOf((byte)0);
            return Encoding.ASCII.GetString(end >= 0 ? text[..end] : text).Trim();
        }

        // Offsets 12, 16 and 24 hold the vendor, product and serial offset fields, and the bus
        // type sits at 28. A vendor reading ATA becomes empty, so the model shows only the
        // product.
        var vendor = Text(buffer, 12);
        return new DeviceDescriptor(
            vendor.Equals("ATA", StringComparison.OrdinalIgnoreCase) ? "" : vendor,
            Text(buffer, 16),
            Text(buffer, 24),
            BinaryPrimitives.ReadInt32LittleEndian(buffer[28..]));
    }

    private static IReadOnlyList<DiskInfo> ListBasicDisks(string appHostLetter, CancellationToken cancellationToken)
    {
        // In WinPE the system letter points at the RAM drive, so mapping-based system protection
        // is turned off below.
        var isWinPe = WinPeCreationService.IsRunningInWindowsPe();
        var volumes = ReadVolumeMappings();
        // For example, a system directory of C:\Windows\system32 gives C; C is also the fallback
        // when no root can be read.
        var systemLetter = char.ToUpperInvariant((Path.GetPathRoot(Environment.SystemDirectory) ?? "C").FirstOrDefault('C'));
        // E, E: and E:\ all reduce to E; anything that does not reduce to one letter leaves
        // appDisks empty.
        var appLetter = appHostLetter.Trim().TrimEnd(':', '\\').ToUpperInvariant();
        var systemDisks = volumes.Where(volume => volume.Letter == systemLetter).SelectMany(volume => volume.Disks).ToHashSet();
        var appDisks = volumes.Where(volume => appLetter.Length == 1 && volume.Letter == appLetter[0])
            .SelectMany(volume => volume.Disks).ToHashSet();
        // No volume on the system letter means the Windows disk is unknown, which triggers the
        // disk-0 fallback.
        var protectionMappingAvailable = systemDisks.Count > 0;
        var disks = new List<DiskInfo>();
        foreach (var path in EnumerateDiskInterfaces())
        {
            // Checked between disks, so cancellation takes effect only after the current disk's
            // queries finish.
            cancellationToken.ThrowIfCancellationRequested();
            using var handle = Open(path, 0);
            if (handle.IsInvalid || QueryDeviceNumber(handle) is not { } number)
            {
                continue;
            }

            // A failed descriptor query passes an empty span and gets a null descriptor.
            var descriptor = ParseDeviceDescriptor(QueryProperty(handle, StorageDeviceProperty, 4096) ?? []);
            var alignment = QueryProperty(handle, StorageAccessAlignmentProperty, 64);
            var geometry = Query(handle, IoctlDiskGetDriveGeometryEx, 256);
            var layout = Query(handle, IoctlDiskGetDriveLayoutEx, 64 * 1024);
            var attributes = QueryDiskAttributes(handle);
            // DiskSize sits at offset 24, after the 24-byte DISK_GEOMETRY whose bytes-per-sector
            // field is at 20. The alignment reply holds the logical and physical sector sizes at
            // 16 and 20 and is preferred. For example, with no alignment reply and a geometry
            // sector size of 512, both sizes come out as 512.
            var size = geometry is { Length: >= 32 } ? BinaryPrimitives.ReadInt64LittleEndian(geometry.AsSpan(24)) : 0;
            var logical = alignment is { Length: >= 24 } ? BinaryPrimitives.ReadInt32LittleEndian(alignment.AsSpan(16))
                : geometry is { Length: >= 24 } ? BinaryPrimitives.ReadInt32LittleEndian(geometry.AsSpan(20)) : 0;
            var physical = alignment is { Length: >= 24 } ? BinaryPrimitives.ReadInt32LittleEndian(alignment.AsSpan(20)) : logical;
            // A volume spanning disks 1 and 2 counts its whole used space on each of them.
            var onDisk = volumes.Where(volume => volume.Disks.Contains(number)).ToArray();
            var used = onDisk.Sum(volume => volume.UsedBytes);
            // Outside WinPE, a disk holding any part of the system volume is protected; otherwise
            // disk 0 is protected only when no mapping exists. The same flag fills both IsBoot and
            // IsSystem.
            var isSystemDisk = !isWinPe && systemDisks.Contains(number)
                || ShouldProtectUnmappedSystemDisk(isWinPe, protectionMappingAvailable, number);
            // Null or blank parts are dropped before joining, so a blanked ATA vendor leaves just
            // the product.
            var model = string.Join(" ", new[] { descriptor?.Vendor, descriptor?.Product }.Where(part => !string.IsNullOrWhiteSpace(part)));
            // Failed queries leave fields blank or zero: no geometry gives size 0, no layout gives
            // an empty partition style, and unreadable attributes give Detected, not offline, and
            // read-only.
            disks.Add(new DiskInfo
            {
                Number = number.ToString(),
                Model = model.Length > 0 ? model : "Disco desconhecido",
                BusType = ConvertBusType(descriptor?.BusType ?? 0),
                SizeBytes = size,
                SizeLabel = DiskInventoryService.FormatBytes(size),
                UsedBytes = used,
                UsedLabel = used > 0 ? DiskInventoryService.FormatBytes(used) : "",
                IsBoot = isSystemDisk,
                IsSystem = isSystemDisk,
                IsAppHostDisk = appDisks.Contains(number),
                LogicalSectorSize = logical > 0 ? logical.ToString() : "",
                PhysicalSectorSize = physical > 0 ? physical.ToString() : "",
                PartitionStyle = layout is { Length: >= 4 }
                    ? BinaryPrimitives.ReadInt32LittleEndian(layout) switch { 0 => "MBR", 1 => "GPT", _ => "RAW" }
                    : "",
                SerialNumber = descriptor?.Serial ?? "",
                PnpDeviceId = InstanceIdFromInterfacePath(path),
                OperationalStatus = attributes is null ? "Detected" : attributes.Offline ? "Offline" : "Online",
                IsReadOnly = attributes?.ReadOnly ?? true,
                IsOffline = attributes?.Offline ?? false,
                FileSystemSummary = string.Join(", ", onDisk.Select(volume => volume.FileSystem)
                    .Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order())
            });
        }

        // Sorts numerically so disk 10 follows disk 9 rather than disk 1; Number always comes from
        // an int, so Parse cannot fail.
        return disks.OrderBy(disk => int.Parse(disk.Number)).ToList();
    }

    private static DiskAttributes? QueryDiskAttributes(SafeFileHandle handle)
    {
        // Two 32-bit fields come first, then the 64-bit attribute mask at offset 8; bit 1 marks
        // offline and bit 2 marks read-only.
        var buffer = Query(handle, IoctlDiskGetDiskAttributes, 16);
        if (buffer is not { Length: >= 16 })
        {
            return null;
        }

        var attributes = BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(8));
        return new DiskAttributes((attributes & 1) != 0, (attributes & 2) != 0);
    }

    private static List<VolumeMapping> ReadVolumeMappings()
    {
        var mappings = new List<VolumeMapping>();
        // Network, optical and other drive types are skipped, so their letters never mark a disk.
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.DriveType is DriveType.Fixed or DriveType.Removable))
        {
            var letter = char.ToUpperInvariant(drive.Name[0]);
            using var handle = Open($@"\\.\{letter}:", 0);
            // The reply is a 32-bit count padded to 8 bytes, then 24-byte entries that each start
            // with a disk number, so entry i's number is at 8 + 24i.
            var extents = handle.IsInvalid ? null : Query(handle, IoctlVolumeGetVolumeDiskExtents, 4096);
            if (extents is not { Length: >= 8 })
            {
                continue;
            }

            var count = BinaryPrimitives.ReadInt32LittleEndian(extents);
            // Negative counts become 0, and entries that would read past the returned bytes are
            // dropped. For example, count 2 with 32 bytes returned keeps only index 0, since index
            // 1 would need 36.
            var disks = Enumerable.Range(0, Math.Max(0, count))
                .Where(index => 8 + (index * 24) + 4 <= extents.Length)
                .Select(index => BinaryPrimitives.ReadInt32LittleEndian(extents.AsSpan(8 + (index * 24))))
                .ToArray();
            string fileSystem = "";
            long used = 0;
            try
            {
                // Drive property reads that throw IOException or UnauthorizedAccessException keep
                // an empty file system and 0 used bytes; the volume still maps its disks.
                if (drive.IsReady)
                {
                    fileSystem = drive.DriveFormat;
                    used = Math.Max(0, drive.TotalSize - drive.TotalFreeSpace);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            mappings.Add(new VolumeMapping(letter, disks, fileSystem, used));
        }

        return mappings;
    }

    private static IEnumerable<string> EnumerateDiskInterfaces()
    {
        var guid = DiskInterfaceClass;
        // The size is counted in characters for NUL-terminated paths followed by one extra NUL, so
        // a length of 1 or less means no disk interfaces.
        if (CM_Get_Device_Interface_List_Size(out var length, ref guid, null, 0) != 0 || length <= 1)
        {
            return [];
        }

        var buffer = new char[length];
        // A failed list call returns no paths rather than throwing; the split removes the empty
        // entries left by the terminators.
        return CM_Get_Device_Interface_List(ref guid, null, buffer, length, 0) != 0
            ? []
            : new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    private static int? QueryDeviceNumber(SafeFileHandle handle)
    {
        // The reply holds type, number and partition fields; only replies whose type field is 7
        // are accepted, and the number at offset 4 is returned.
        var buffer = Query(handle, IoctlStorageGetDeviceNumber, 12);
        return buffer is { Length: >= 8 } && BinaryPrimitives.ReadInt32LittleEndian(buffer) == 7
            ? BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(4))
            : null;
    }

    /// <summary>
    /// Reads the same DiskSize field as ListBasicDisks; the result is 0 when the query fails or
    /// returns too few bytes.
    /// </summary>
    private static long QueryDiskSize(SafeFileHandle handle)
        => Query(handle, IoctlDiskGetDriveGeometryEx, 256) is { Length: >= 32 } geometry
            ? BinaryPrimitives.ReadInt64LittleEndian(geometry.AsSpan(24))
            : 0;

    private static byte[]? QueryProperty(SafeFileHandle handle, int propertyId, int size)
    {
        // The query is the property id, a query type left at 0, and a one-byte parameter field
        // padded out to 12 bytes.
        var query = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(query, propertyId);
        var output = new byte[size];
        // Output is trimmed to the bytes actually returned, so the callers' length checks reflect
        // what the driver wrote.
        return DeviceIoControl(handle, IoctlStorageQueryProperty, query, query.Length, output, output.Length, out var returned, IntPtr.Zero)
            ? output[..returned]
            : null;
    }

    private static byte[]? Query(SafeFileHandle handle, uint controlCode, int size)
    {
        var output = new byte[size];
        return DeviceIoControl(handle, controlCode, null, 0, output, output.Length, out var returned, IntPtr.Zero)
            ? output[..returned]
            : null;
    }

    /// <summary>
    /// A failed CreateFile returns an invalid handle rather than throwing, so every caller checks
    /// IsInvalid.
    /// </summary>
    private static SafeFileHandle Open(string path, uint access)
        => CreateFile(path, access, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);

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
        byte[]? inputBuffer,
        int inputBufferSize,
        byte[] outputBuffer,
        int outputBufferSize,
        out int bytesReturned,
        IntPtr overlapped);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_Size(out int length, ref Guid interfaceClass, string? deviceId, int flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List(ref Guid interfaceClass, string? deviceId, char[] buffer, int length, int flags);
}
