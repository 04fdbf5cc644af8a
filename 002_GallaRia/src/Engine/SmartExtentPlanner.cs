/*
 * Works out which byte ranges of a source disk must be copied. It reads the partition table from
 * the start of the device and identifies each partition's file system from on-disk signatures. For
 * NTFS, FAT32, exFAT and ext4 it loads the volume's allocation bitmap or table into an
 * AllocationMap, and each of these readers also sets that PartitionRecord's DataOffset and
 * MetadataLength, which the caller reads afterwards. A partition whose structure cannot be read or
 * validated is copied whole, and the reason is recorded. Allocated ranges, metadata prefixes and
 * partition-table regions are merged into sorted, non-overlapping extents, and the gaps between
 * them up to the device length become the zero extents.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GallaRia.Engine;

internal static class SmartExtentPlanner
{
    /// <summary>
    /// Result of ReadPartitionTableAsync: the style label ("None", "MBR" or "GPT"), the raw bytes
    /// stored as base64 in the metadata, the partitions found, and the device regions holding the
    /// table, which are always added to the copied extents.
    /// </summary>
    private sealed record PartitionTable(string Style, byte[] TableBytes, IReadOnlyList<PartitionRecord> Partitions, IReadOnlyList<LorvimexExtent> TableExtents);
    /// <summary>
    /// One partition, with offsets in bytes from the device start. DataOffset and MetadataLength
    /// start at 0 and are redeclared as settable so the file-system readers can fill them in.
    /// BuildMetadataAsync reads them only after the reader for that partition has returned a
    /// reliable map.
    /// </summary>
    private sealed record PartitionRecord(int Number, long Offset, long Length, string Name, string Type, long DataOffset, long MetadataLength)
    {
        public long DataOffset { get; set; } = DataOffset;
        public long MetadataLength { get; set; } = MetadataLength;
    }
    /// <summary>
    /// Names matched case-insensitively against the names that TryGetRootFileName returns for MFT
    /// records; the clusters of a matching file are passed to AllocationMap.ExcludeTransientFile.
    /// </summary>
    private static readonly HashSet<string> SafeNtfsTransientFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys",
        "hiberfil.sys",
        "swapfile.sys"
    };

    /// <summary>
    /// 4 MiB, passed on to AllocationMap.GetOccupiedRanges by the overload that takes no threshold.
    /// </summary>
    private const long DefaultCoalescingThreshold = 4L * 1024 * 1024;

    public static async Task<BrdxMetadata> BuildMetadataAsync(
        LorvimexDeviceDescriptor source,
        LorvimexCopyMode mode,
        string comment,
        CancellationToken cancellationToken = default)
    {
        return await BuildMetadataAsync(
            source,
            mode,
            comment,
            DefaultCoalescingThreshold,
            cancellationToken);
    }

    public static async Task<BrdxMetadata> BuildMetadataAsync(
        LorvimexDeviceDescriptor source,
        LorvimexCopyMode mode,
        string comment,
        long coalescingThresholdBytes,
        CancellationToken cancellationToken)
    {
        // Zero is accepted and only negative thresholds are rejected, before the device is opened.
        if (coalescingThresholdBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(coalescingThresholdBytes));

        using var device = LorvimexRandomAccessDevice.OpenRead(source, false);
        // The table is read in both modes because Raw metadata also stores the table bytes and the
        // partition list.
        var table = await ReadPartitionTableAsync(device, source, cancellationToken);
        if (mode == LorvimexCopyMode.Raw)
            return BuildRawMetadata(source, table, comment);

        var occupied = new List<LorvimexExtent>();
        var partitionMetadata = new List<LorvimexPartitionMetadata>();
        // Each partition is handled on its own: a failure in one turns only that partition to RAW,
        // and the others keep their smart maps.
        foreach (var partition in table.Partitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fileSystem = await DetectFileSystemAsync(device, partition, cancellationToken);
            AllocationMap? map = null;
            string fallbackReason = "";
            try
            {
                // Only NTFS, FAT32, exFAT and ext4 have readers; every other kind gets an
                // unreliable map carrying the message shown. A reader can also return an
                // unreliable map itself, as NTFS does for a dirty volume and ext4 does for a
                // journal that needs recovery.
                map = fileSystem switch
                {
                    LorvimexFileSystemKind.Ntfs => await ReadNtfsAllocationMapAsync(device, partition, cancellationToken),
                    LorvimexFileSystemKind.Fat32 => await ReadFat32AllocationMapAsync(device, partition, cancellationToken),
                    LorvimexFileSystemKind.ExFat => await ReadExFatAllocationMapAsync(device, partition, cancellationToken),
                    LorvimexFileSystemKind.Ext4 => await ReadExt4AllocationMapAsync(device, partition, cancellationToken),
                    LorvimexFileSystemKind.Btrfs => Unreliable(fileSystem, "Btrfs detectado; parser de allocation tree ainda não está disponível, usando RAW nesta partição."),
                    LorvimexFileSystemKind.Xfs => Unreliable(fileSystem, "XFS detectado; parser de allocation groups ainda não está disponível, usando RAW nesta partição."),
                    LorvimexFileSystemKind.LinuxSwap => Unreliable(fileSystem, "Swap Linux detectada; preservando a partição integralmente em RAW."),
                    LorvimexFileSystemKind.Apfs => Unreliable(fileSystem, "APFS detectado; parser de object map ainda não é confiável, usando RAW nesta partição."),
                    LorvimexFileSystemKind.BitLocker => Unreliable(fileSystem, "Volume BitLocker detectado; os setores físicos estão cifrados e exigem preservação integral em RAW."),
                    _ => Unreliable(fileSystem, "Sistema de arquivos desconhecido, usando RAW nesta partição.")
                };
                // An unreliable map is dropped so the partition is copied whole; its reason is
                // kept for the metadata and the partition name.
                if (!map.IsReliable)
                {
                    fallbackReason = map.FallbackReason;
                    map = null;
                }
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or OverflowException or ArgumentOutOfRangeException)
            {
                // Only these exception types become a per-partition fallback. EndOfStreamException
                // from ReadExactlyAsync derives from IOException and is included, while any other
                // exception aborts the whole plan.
                fallbackReason = $"Estrutura {fileSystem} não pôde ser validada: {exception.Message}. Usando RAW nesta partição.";
                map = null;
            }

            IReadOnlyList<LorvimexExtent> allocated;
            if (map is null)
            {
                // Fallback: the whole partition range is a single extent, so every byte of it is
                // copied.
                allocated = new[]
                {
                    new LorvimexExtent(partition.Offset, partition.Length, fileSystem, partition.Number)
                };
            }
            else
            {
                // Map positions become device offsets from DataOffset, which the reader set for
                // this partition: the partition start for NTFS and ext4, the first data sector for
                // FAT32 and the cluster heap for exFAT.
                allocated = map.GetOccupiedRanges(partition.DataOffset, coalescingThresholdBytes, partition.Number);
                // FAT32, exFAT, and ext4 with a nonzero first data block have structures before
                // their first map unit. That prefix, measured from the partition start, is
                // prepended so it is always copied. NTFS sets MetadataLength to 0, so nothing is
                // added.
                if (partition.MetadataLength > 0L)
                {
                    var metadataExtent = new LorvimexExtent(
                        partition.Offset,
                        partition.MetadataLength,
                        fileSystem,
                        partition.Number);
                    allocated = new[] { metadataExtent }.Concat(allocated).ToArray();
                }
            }
            occupied.AddRange(allocated);
            // The name gets the fallback reason as a suffix when there is one, and IsSmartReliable
            // is true only when a reliable map survived.
            partitionMetadata.Add(new LorvimexPartitionMetadata
            {
                Number = partition.Number,
                Offset = partition.Offset,
                Length = partition.Length,
                FileSystem = fileSystem,
                Name = string.IsNullOrWhiteSpace(fallbackReason)
                    ? partition.Name
                    : $"{partition.Name} [RAW fallback: {fallbackReason}]",
                Type = partition.Type,
                IsSmartReliable = map is not null,
                FallbackReason = fallbackReason,
                AllocatedExtents = allocated,
                TransientExcludedBytes = map?.TransientExcludedBytes ?? 0L,
                TransientExcludedFiles = map?.TransientExcludedFiles ?? Array.Empty<string>()
            });
        }
        // Partition-table regions are added last so they are copied even when they lie outside
        // every partition.
        occupied.AddRange(table.TableExtents);
        // Normalizing clamps, sorts and merges, so the extents and their complement together cover
        // every device byte exactly once.
        var normalized = NormalizeExtents(occupied, source.Length);
        var complement = Complement(normalized, source.Length);
        // Mode is Smart even when every partition fell back to RAW; the per-partition
        // IsSmartReliable flags show which ones did.
        return new BrdxMetadata
        {
            SourceName = source.DisplayName,
            SourceModel = source.Model,
            SourceSerial = source.Serial,
            PartitionStyle = table.Style,
            PartitionTableBase64 = Convert.ToBase64String(table.TableBytes),
            Comment = comment,
            Mode = LorvimexCopyMode.Smart,
            Partitions = partitionMetadata,
            Extents = normalized,
            ZeroExtents = complement
        };
    }

    /// <summary>
    /// Raw plan: one extent covering the whole device and no zero extents. Partitions are listed
    /// with file system Unknown and one whole-partition extent each, and no signatures are probed.
    /// </summary>
    private static BrdxMetadata BuildRawMetadata(LorvimexDeviceDescriptor source, PartitionTable table, string comment)
    {
        return new BrdxMetadata
        {
            SourceName = source.DisplayName,
            SourceModel = source.Model,
            SourceSerial = source.Serial,
            PartitionStyle = table.Style,
            PartitionTableBase64 = Convert.ToBase64String(table.TableBytes),
            Comment = comment,
            Mode = LorvimexCopyMode.Raw,
            Partitions = table.Partitions.Select(partition => new LorvimexPartitionMetadata
            {
                Number = partition.Number,
                Offset = partition.Offset,
                Length = partition.Length,
                FileSystem = LorvimexFileSystemKind.Unknown,
                Name = partition.Name,
                Type = partition.Type,
                IsSmartReliable = false,
                FallbackReason = "Modo RAW solicitado.",
                AllocatedExtents = new[] { new LorvimexExtent(partition.Offset, partition.Length, LorvimexFileSystemKind.Unknown, partition.Number) }
            }).ToArray(),
            Extents = new[] { new LorvimexExtent(0, source.Length, LorvimexFileSystemKind.Unknown) },
            ZeroExtents = Array.Empty<LorvimexExtent>()
        };
    }

    /// <summary>
    /// Reads up to the first MiB and chooses between no table, MBR and GPT. Exceptions raised here,
    /// such as InvalidDataException for a bad GPT entry size or OverflowException from checked
    /// arithmetic, are thrown outside BuildMetadataAsync's per-partition handler, so they end the
    /// whole plan.
    /// </summary>
    private static async Task<PartitionTable> ReadPartitionTableAsync(
        LorvimexRandomAccessDevice device,
        LorvimexDeviceDescriptor source,
        CancellationToken cancellationToken)
    {
        // Devices smaller than 1 MiB are read whole.
        var prefixLength = (int)Math.Min(source.Length, 1L * 1024 * 1024);
        var prefix = new byte[prefixLength];
        await ReadExactlyAsync(device, prefix, 0, cancellationToken);
        // prefixLength is tested first so that bytes 510 and 511 exist. Without the 0x55 0xAA boot
        // signature the device is one unpartitioned volume, and the whole prefix is stored and
        // reserved as the table region.
        if (prefixLength < 512 || prefix[510] != 0x55 || prefix[511] != 0xAA)
        {
            return new PartitionTable(
                "None",
                prefix,
                new[] { new PartitionRecord(1, 0, source.Length, "Whole device", "RAW", 0, 0) },
                new[] { new LorvimexExtent(0, Math.Min(source.Length, 1L * 1024 * 1024), LorvimexFileSystemKind.Unknown) });
        }

        var protective = false;
        var mbrPartitions = new List<PartitionRecord>();
        // The four MBR entries start at byte 446, 16 bytes each: type at offset 4, starting LBA at
        // 8 and sector count at 12, little-endian.
        for (var index = 0; index < 4; index++)
        {
            var entry = prefix.AsSpan(446 + index * 16, 16);
            var type = entry[4];
            var start = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            var count = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            // Empty slots are skipped, but numbering follows the slot, so a table that uses only
            // slots 1 and 3 yields partitions 1 and 3.
            if (type == 0 || count == 0)
                continue;
            // Type 0xEE marks a GPT protective entry. It is not listed as a partition, but it
            // enables the GPT path below.
            if (type == 0xEE)
            {
                protective = true;
                continue;
            }
            // Sector values become bytes through the logical sector size. For example, start 2048
            // and count 204800 at 512 bytes give offset 1,048,576 and length 104,857,600. Overflow
            // throws OverflowException.
            mbrPartitions.Add(new PartitionRecord(index + 1, checked((long)start * source.LogicalSectorSize), checked((long)count * source.LogicalSectorSize), $"Partição {index + 1}", $"MBR 0x{type:X2}", 0, 0));
        }

        // GPT is used only when there is a protective entry and the prefix passes this length
        // bound. Otherwise the MBR entries are returned, and only the 512-byte MBR sector is
        // stored and reserved.
        if (!protective || prefixLength < source.LogicalSectorSize * 2 + 92)
        {
            // A valid boot signature with no entries is treated as a superfloppy: one volume
            // covering the whole device.
            if (mbrPartitions.Count == 0)
                return new PartitionTable("None", prefix[..512], new[] { new PartitionRecord(1, 0, source.Length, "Volume inteiro", "Superfloppy", 0, 0) }, new[] { new LorvimexExtent(0, 512) });
            return new PartitionTable("MBR", prefix[..512], mbrPartitions, new[] { new LorvimexExtent(0, 512) });
        }

        // The GPT header is at LBA 1, one logical sector into the prefix.
        var header = prefix.AsSpan(source.LogicalSectorSize);
        // Without the "EFI PART" signature the MBR entries are kept; after a protective entry that
        // list may be empty.
        if (!header[..8].SequenceEqual("EFI PART"u8))
            return new PartitionTable("MBR", prefix[..512], mbrPartitions, new[] { new LorvimexExtent(0, 512) });
        // Header fields: entry-array LBA at 72, entry count at 80 (capped at 4096) and entry size
        // at 84, which must be 128 to 4096 bytes. With both caps the array is at most 16,777,216
        // bytes, so the int product fits.
        var entryLba = BinaryPrimitives.ReadUInt64LittleEndian(header[72..]);
        var entryCount = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(header[80..]), 4096U);
        var entrySize = BinaryPrimitives.ReadUInt32LittleEndian(header[84..]);
        if (entrySize < 128 || entrySize > 4096)
            throw new InvalidDataException("Tamanho de entrada GPT inválido.");
        var entriesOffset = checked((long)entryLba * source.LogicalSectorSize);
        var entriesLength = checked((int)(entryCount * entrySize));
        var entriesBytes = new byte[entriesLength];
        // The entry array is read from its own LBA, so it need not lie inside the prefix.
        await ReadExactlyAsync(device, entriesBytes, entriesOffset, cancellationToken);
        var partitions = new List<PartitionRecord>();
        for (var index = 0; index < entryCount; index++)
        {
            var entry = checked(entriesBytes.AsSpan((int)(index * entrySize), (int)entrySize));
            // An all-zero type GUID in the first 16 bytes marks an unused entry.
            if (entry[..16].IndexOfAnyExcept((byte)0) < 0)
                continue;
            // First and last LBA are at 32 and 40. Last is inclusive, hence the +1 below, and
            // entries whose last LBA comes before their first are skipped.
            var first = BinaryPrimitives.ReadUInt64LittleEndian(entry[32..]);
            var last = BinaryPrimitives.ReadUInt64LittleEndian(entry[40..]);
            if (last < first)
                continue;
            // The name is UTF-16LE at offset 56, at most 72 bytes (36 characters), with trailing
            // NULs trimmed.
            var namePart = entry.Slice(56, Math.Min(72, entry.Length - 56));
            var name = Encoding.Unicode.GetString(namePart).TrimEnd('\0');
            // Example: first 2048, last 4095 and 512-byte sectors give offset 1,048,576 and length
            // 2048 × 512 = 1,048,576. Type is the text form of the type GUID.
            partitions.Add(new PartitionRecord(index + 1, checked((long)first * source.LogicalSectorSize), checked((long)(last - first + 1) * source.LogicalSectorSize), string.IsNullOrWhiteSpace(name) ? $"Partição {index + 1}" : name, new Guid(entry[..16]).ToString(), 0, 0));
        }
        // The stored table bytes run from device offset 0 through the end of the entry array,
        // clamped to the device length, so the MBR, header and entries are kept together.
        var tableEnd = Math.Min(source.Length, entriesOffset + entriesLength);
        var tableBytes = new byte[checked((int)tableEnd)];
        await ReadExactlyAsync(device, tableBytes, 0, cancellationToken);
        // A second reserved region is placed at the device end. With physical sector 4096 on a
        // device of at least 1 MiB, the extent starts 1,048,576 bytes before the end with length
        // 1,044,480, so it stops 4096 bytes short of the end.
        var primaryReservedEnd = Math.Min(1L * 1024 * 1024, source.Length);
        var backupReservedLength = Math.Max(
            0L,
            primaryReservedEnd - Math.Max(512, source.PhysicalSectorSize));
        var tableExtents = new List<LorvimexExtent>
        {
            new LorvimexExtent(0, tableEnd, LorvimexFileSystemKind.Unknown)
        };
        // Skipped when the device is small enough that this length is zero or negative.
        if (backupReservedLength > 0L)
        {
            tableExtents.Add(new LorvimexExtent(
                source.Length - primaryReservedEnd,
                backupReservedLength,
                LorvimexFileSystemKind.Unknown));
        }

        return new PartitionTable("GPT", tableBytes, partitions, tableExtents);
    }

    /// <summary>
    /// Reads up to 128 KiB from the partition start and tests signatures in a fixed order; the
    /// first match wins. A partition under 4096 bytes is reported Unknown without any read.
    /// </summary>
    private static async Task<LorvimexFileSystemKind> DetectFileSystemAsync(
        LorvimexRandomAccessDevice device,
        PartitionRecord partition,
        CancellationToken cancellationToken)
    {
        var length = checked((int)Math.Min(partition.Length, 128L * 1024));
        if (length < 4096)
            return LorvimexFileSystemKind.Unknown;
        var boot = new byte[length];
        await ReadExactlyAsync(device, boot, partition.Offset, cancellationToken);
        // The BitLocker, NTFS and exFAT checks all read the identifier at offset 3. NTFS also
        // needs the 0x55 0xAA boot signature.
        if (boot.AsSpan(3, 8).SequenceEqual("-FVE-FS-"u8))
            return LorvimexFileSystemKind.BitLocker;
        if (boot.AsSpan(3, 8).SequenceEqual("NTFS    "u8) && boot[510] == 0x55 && boot[511] == 0xAA)
            return LorvimexFileSystemKind.Ntfs;
        if (boot.AsSpan(3, 8).SequenceEqual("EXFAT   "u8))
            return LorvimexFileSystemKind.ExFat;
        // The FAT32 label is at offset 82 of the boot sector.
        if (boot.AsSpan(82, 5).SequenceEqual("FAT32"u8))
            return LorvimexFileSystemKind.Fat32;
        // 1080 is the ext superblock at byte 1024 plus its magic at offset 56, the same field
        // ReadExt4AllocationMapAsync checks.
        if (BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(1080)) == 0xEF53)
            return LorvimexFileSystemKind.Ext4;
        if (boot.AsSpan(0, 4).SequenceEqual("XFSB"u8))
            return LorvimexFileSystemKind.Xfs;
        // The Btrfs magic is at 64 KiB + 64. The length check keeps the span inside the buffer
        // when the partition is smaller than 128 KiB.
        if (boot.Length >= 65608 && boot.AsSpan(65600, 8).SequenceEqual("_BHRfS_M"u8))
            return LorvimexFileSystemKind.Btrfs;
        // Swap signatures are in the last 10 bytes of the first page. Page sizes 4096, 8192 and so
        // on up to 65536 are tried, limited by the buffer; for 4096 the checked bytes are 4086 to
        // 4095.
        for (var pageSize = 4096; pageSize <= Math.Min(65536, boot.Length); pageSize *= 2)
        {
            var signature = boot.AsSpan(pageSize - 10, 10);
            if (signature.SequenceEqual("SWAPSPACE2"u8) || signature.SequenceEqual("SWAP-SPACE"u8))
                return LorvimexFileSystemKind.LinuxSwap;
        }
        // The APFS container magic is at offset 32.
        if (boot.AsSpan(32, 4).SequenceEqual("NXSB"u8))
            return LorvimexFileSystemKind.Apfs;
        return LorvimexFileSystemKind.Unknown;
    }

    /// <summary>
    /// Builds a cluster map from $Bitmap (MFT record 6) after checking $Volume (record 3) for the
    /// dirty flag. A dirty volume returns an unreliable map rather than throwing, so the caller
    /// copies the partition whole with that reason.
    /// </summary>
    private static async Task<AllocationMap> ReadNtfsAllocationMapAsync(LorvimexRandomAccessDevice device, PartitionRecord partition, CancellationToken cancellationToken)
    {
        var boot = new byte[512];
        await ReadExactlyAsync(device, boot, partition.Offset, cancellationToken);
        var geometry = NtfsAllocationParser.ParseBootSector(boot, partition.Length);
        var volumeRecord = await ReadNtfsRecordAsync(device, partition.Offset, geometry, 3, cancellationToken);
        var volumeInformationAttribute = NtfsAllocationParser.FindRequiredAttribute(volumeRecord, 0x70, false);
        if (NtfsAllocationParser.IsVolumeDirty(volumeInformationAttribute))
        {
            return Unreliable(
                LorvimexFileSystemKind.Ntfs,
                "volume não desmontado corretamente (dirty flag em $VOLUME_INFORMATION); clonagem completa será usada por segurança.");
        }

        var bitmapRecord = await ReadNtfsRecordAsync(device, partition.Offset, geometry, 6, cancellationToken);
        var attribute = NtfsAllocationParser.FindRequiredAttribute(bitmapRecord, 0x80, true);
        // One bit per cluster, rounded up: 1000 clusters need 125 bytes and 1001 need 126.
        var required = checked((geometry.TotalClusters + 7) / 8);
        if (attribute.DataSize < required)
        {
            throw new InvalidDataException(
                $"$Bitmap NTFS não cobre todos os clusters do volume: " +
                $"clusters={geometry.TotalClusters}, bytes necessários={required}, " +
                $"bytes informados={attribute.DataSize}, partição={partition.Length} bytes.");
        }

        byte[] bitmap;
        // A resident bitmap is taken from the attribute value; a non-resident one is read run by
        // run.
        if (!attribute.NonResident)
        {
            if (attribute.Value.Length < required)
                throw new InvalidDataException("$Bitmap NTFS residente está truncado.");
            bitmap = attribute.Value.Span[..checked((int)required)].ToArray();
        }
        else
        {
            bitmap = await ReadNtfsRunListAsync(device, partition.Offset, geometry, attribute.RunList, required, cancellationToken);
        }

        var map = new AllocationMap(geometry.TotalClusters, geometry.ClusterSizeBytes, LorvimexFileSystemKind.Ntfs);
        map.SetAllocatedFromBitmap(bitmap);
        // Runs after the bitmap is applied, so exclusions act on bits already set. A failure
        // inside it never makes the partition fall back.
        await TryExcludeSafeNtfsTransientFilesAsync(
            device,
            partition.Offset,
            partition.Length,
            geometry,
            map,
            cancellationToken);
        // Map cluster 0 starts at the partition start, so no separate metadata prefix is
        // prepended.
        partition.DataOffset = partition.Offset;
        partition.MetadataLength = 0L;
        return map;
    }

    /// <summary>
    /// Walks every MFT record covered by the runs of record 0's $DATA attribute and excludes the
    /// data runs of files whose names are in SafeNtfsTransientFiles. An early return or caught
    /// exception leaves the map as it stands, so exclusions applied before a failure stay in place.
    /// </summary>
    private static async Task TryExcludeSafeNtfsTransientFilesAsync(
        LorvimexRandomAccessDevice device,
        long partitionOffset,
        long partitionLength,
        NtfsBootSector geometry,
        AllocationMap map,
        CancellationToken cancellationToken)
    {
        try
        {
            // If the cluster size is not a multiple of the record size, the scan is skipped and
            // the transient files stay included.
            if (geometry.ClusterSizeBytes % geometry.MftRecordSize != 0)
                return;
            var mftRecord0 = await ReadNtfsRecordAsync(device, partitionOffset, geometry, 0, cancellationToken);
            var mftDataAttribute = NtfsAllocationParser.FindRequiredAttribute(mftRecord0, 0x80, true);
            // The MFT data must be non-resident and no larger than the partition; otherwise
            // nothing is excluded.
            if (!mftDataAttribute.NonResident
                || mftDataAttribute.DataSize <= 0L
                || mftDataAttribute.DataSize > partitionLength)
            {
                return;
            }

            var mftRuns = NtfsAllocationParser.DecodeRunList(mftDataAttribute.RunList.Span);
            var record = new byte[geometry.MftRecordSize];
            // remainingData limits parsing to the MFT's DataSize, so space in the runs beyond it
            // is not read.
            var remainingData = mftDataAttribute.DataSize;
            foreach (var run in mftRuns)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A run outside the volume ends the scan quietly instead of failing the partition.
                if (run.Lcn >= geometry.TotalClusters
                    || run.ClusterCount > geometry.TotalClusters - run.Lcn)
                {
                    return;
                }
                var runByteLength = checked(run.ClusterCount * geometry.ClusterSizeBytes);
                var bytesToScan = Math.Min(runByteLength, remainingData);
                if (bytesToScan <= 0L)
                    break;
                var physicalOffset = checked(partitionOffset + run.Lcn * geometry.ClusterSizeBytes);
                var runCursor = 0L;
                while (runCursor + geometry.MftRecordSize <= bytesToScan)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reads are split into chunks of at most 8 MiB, trimmed to whole records. For
                    // example, with 1024-byte records and 3000 bytes left, 2048 bytes (two
                    // records) are read, and the 952-byte tail ends the loop.
                    var requested = checked((int)Math.Min(
                        8L * 1024 * 1024,
                        bytesToScan - runCursor));
                    requested -= requested % geometry.MftRecordSize;
                    if (requested == 0)
                        break;
                    var buffer = new byte[requested];
                    await ReadExactlyAsync(
                        device,
                        buffer,
                        checked(physicalOffset + runCursor),
                        cancellationToken);
                    for (var offset = 0;
                         offset + geometry.MftRecordSize <= buffer.Length;
                         offset += geometry.MftRecordSize)
                    {
                        // Each record is copied into its own buffer because the fixup rewrites it
                        // in place.
                        buffer.AsSpan(offset, geometry.MftRecordSize).CopyTo(record);
                        try
                        {
                            NtfsAllocationParser.ApplyUpdateSequenceFixup(
                                record,
                                geometry.BytesPerSector);
                            // Only records for which TryGetRootFileName yields a name in the set
                            // go on to exclusion.
                            if (!NtfsAllocationParser.TryGetRootFileName(record, out var fileName)
                                || !SafeNtfsTransientFiles.Contains(fileName))
                            {
                                continue;
                            }
                            var dataRuns = NtfsAllocationParser.GetUnnamedNonResidentDataRuns(record);
                            map.ExcludeTransientFile(fileName, dataRuns);
                        }
                        catch (InvalidDataException)
                        {
                            // One damaged MFT record must not invalidate the full
                            // partition map. The file simply remains included.
                        }
                    }
                    // Advancing by the trimmed size keeps each chunk aligned to record boundaries
                    // within the run.
                    runCursor += requested;
                }
                remainingData -= bytesToScan;
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or OverflowException or ArgumentOutOfRangeException)
        {
            // Transient-file exclusion is an optimization. The outer detector still owns
            // fallback decisions for incompatible NTFS variants or damaged metadata.
        }
    }

    /// <summary>
    /// Locates record recordNumber at MftLcn × cluster size + recordNumber × record size from the
    /// partition start, then applies the update-sequence fixup. Example: MftLcn 786432, 4096-byte
    /// clusters, 1024-byte records and record 6 give partition offset + 3,221,225,472 + 6144.
    /// </summary>
    private static async Task<byte[]> ReadNtfsRecordAsync(LorvimexRandomAccessDevice device, long partitionOffset, NtfsBootSector geometry, int recordNumber, CancellationToken cancellationToken)
    {
        var record = new byte[geometry.MftRecordSize];
        var offset = checked(partitionOffset + geometry.MftLcn * geometry.ClusterSizeBytes + (long)recordNumber * geometry.MftRecordSize);
        await ReadExactlyAsync(device, record, offset, cancellationToken);
        NtfsAllocationParser.ApplyUpdateSequenceFixup(record, geometry.BytesPerSector);
        return record;
    }

    /// <summary>
    /// Concatenates successive runs until requiredBytes are filled, reading the last run only as
    /// far as needed. A run outside the volume, or a run list that ends short, throws
    /// InvalidDataException, which the caller turns into a RAW fallback.
    /// </summary>
    private static async Task<byte[]> ReadNtfsRunListAsync(LorvimexRandomAccessDevice device, long partitionOffset, NtfsBootSector geometry, ReadOnlyMemory<byte> runListMemory, long requiredBytes, CancellationToken cancellationToken)
    {
        // The bitmap must fit in a single byte array.
        if (requiredBytes <= 0 || requiredBytes > int.MaxValue)
            throw new InvalidDataException("$Bitmap NTFS grande demais para o mapa atual.");
        var result = new byte[(int)requiredBytes];
        var resultOffset = 0;
        foreach (var run in NtfsAllocationParser.DecodeRunList(runListMemory.Span))
        {
            if (run.Lcn >= geometry.TotalClusters || run.ClusterCount > geometry.TotalClusters - run.Lcn)
                throw new InvalidDataException("Run do $Bitmap está fora dos limites do volume.");
            var bytes = checked((int)Math.Min(result.Length - resultOffset, run.ClusterCount * geometry.ClusterSizeBytes));
            var physicalOffset = checked(partitionOffset + run.Lcn * geometry.ClusterSizeBytes);
            await ReadExactlyAsync(device, result.AsMemory(resultOffset, bytes), physicalOffset, cancellationToken);
            resultOffset += bytes;
            if (resultOffset == result.Length)
                break;
        }
        if (resultOffset < result.Length)
            throw new InvalidDataException("Runlist NTFS não cobre todo o $Bitmap.");
        return result;
    }

    /// <summary>
    /// FAT32 boot-sector fields give bytes per sector (11), sectors per cluster (13), reserved
    /// sectors (14), FAT count (16), total sectors (32) and sectors per FAT (36). Only the first
    /// FAT is read.
    /// </summary>
    private static async Task<AllocationMap> ReadFat32AllocationMapAsync(LorvimexRandomAccessDevice device, PartitionRecord partition, CancellationToken cancellationToken)
    {
        var boot = new byte[512];
        await ReadExactlyAsync(device, boot, partition.Offset, cancellationToken);
        var bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        var sectorsPerCluster = boot[13];
        var reservedSectors = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(14));
        var fatCount = boot[16];
        var totalSectors = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(32));
        var fatSectors = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(36));
        // Example: 32 reserved sectors and two FATs of 1000 sectors put data at sector 2032, which
        // is 1,040,384 bytes with 512-byte sectors. That value becomes MetadataLength and the
        // DataOffset relative to the partition.
        var dataStartSector = reservedSectors + (long)fatCount * fatSectors;
        var clusterSize = checked(bytesPerSector * sectorsPerCluster);
        // Sectors left over after the last whole cluster are not counted.
        var clusterCount = ((long)totalSectors - dataStartSector) / sectorsPerCluster;
        if (clusterCount <= 0 || clusterCount > int.MaxValue)
            throw new InvalidDataException("Geometria FAT32 inválida.");
        // The read covers at most the FAT and at most clusterCount + 2 entries. If the FAT holds
        // fewer entries, the read below runs past the buffer and throws
        // ArgumentOutOfRangeException, which the caller turns into a RAW fallback.
        var fatBytes = new byte[checked((int)Math.Min((long)fatSectors * bytesPerSector, (clusterCount + 2) * 4))];
        await ReadExactlyAsync(device, fatBytes, partition.Offset + (long)reservedSectors * bytesPerSector, cancellationToken);
        var map = new AllocationMap(clusterCount, clusterSize, LorvimexFileSystemKind.Fat32);
        // FAT entries 0 and 1 are reserved, so map cluster n reads entry n + 2 at byte (n + 2) ×
        // 4. Only the low 28 bits count, and any nonzero value marks the cluster allocated.
        for (var cluster = 0; cluster < clusterCount; cluster++)
            map[cluster] = (BinaryPrimitives.ReadUInt32LittleEndian(fatBytes.AsSpan((cluster + 2) * 4)) & 0x0FFF_FFFF) != 0;
        partition.DataOffset = partition.Offset + dataStartSector * bytesPerSector;
        partition.MetadataLength = dataStartSector * bytesPerSector;
        return map;
    }

    /// <summary>
    /// exFAT boot-sector fields give the cluster-heap offset in sectors (88), cluster count (92),
    /// root cluster (96), and the log2 of bytes per sector and sectors per cluster (108, 109).
    /// Shifts 9 and 3 mean 512-byte sectors and 4096-byte clusters.
    /// </summary>
    private static async Task<AllocationMap> ReadExFatAllocationMapAsync(LorvimexRandomAccessDevice device, PartitionRecord partition, CancellationToken cancellationToken)
    {
        var boot = new byte[512];
        await ReadExactlyAsync(device, boot, partition.Offset, cancellationToken);
        var heapOffsetSectors = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(88));
        var clusterCount = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(92));
        var rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(96));
        var bytesPerSector = 1 << boot[108];
        var sectorsPerCluster = 1 << boot[109];
        var clusterSize = checked(bytesPerSector * sectorsPerCluster);
        if (clusterCount == 0 || clusterCount > int.MaxValue || rootCluster < 2)
            throw new InvalidDataException("Geometria exFAT inválida.");
        // Cluster numbers start at 2, so cluster n lies at heap + (n - 2) × cluster size.
        var heapOffset = partition.Offset + heapOffsetSectors * (long)bytesPerSector;
        var root = new byte[clusterSize];
        await ReadExactlyAsync(device, root, heapOffset + (rootCluster - 2L) * clusterSize, cancellationToken);
        uint bitmapCluster = 0;
        long bitmapLength = 0;
        // Scans the 32-byte entries of the root directory's first cluster for the Allocation
        // Bitmap entry (type 0x81), stopping at an entry whose first byte is 0. Its first cluster
        // is at 20 and its data length at 24.
        for (var offset = 0; offset + 32 <= root.Length; offset += 32)
        {
            if (root[offset] == 0)
                break;
            if (root[offset] == 0x81)
            {
                bitmapCluster = BinaryPrimitives.ReadUInt32LittleEndian(root.AsSpan(offset + 20));
                bitmapLength = checked((long)BinaryPrimitives.ReadUInt64LittleEndian(root.AsSpan(offset + 24)));
                break;
            }
        }
        if (bitmapCluster < 2 || bitmapLength <= 0 || bitmapLength > int.MaxValue)
            throw new InvalidDataException("Allocation Bitmap exFAT não encontrado.");
        var bitmap = new byte[(int)bitmapLength];
        // The bitmap is read as one contiguous range starting at its first cluster.
        await ReadExactlyAsync(device, bitmap, heapOffset + (bitmapCluster - 2L) * clusterSize, cancellationToken);
        var map = new AllocationMap(clusterCount, clusterSize, LorvimexFileSystemKind.ExFat);
        map.SetAllocatedFromBitmap(bitmap);
        // Map cluster 0 is the first heap cluster; everything from the partition start to the heap
        // is kept as the metadata prefix.
        partition.DataOffset = heapOffset;
        partition.MetadataLength = heapOffset - partition.Offset;
        return map;
    }

    /// <summary>
    /// Reads the ext superblock at partition offset 1024 and each block group's block bitmap into a
    /// map indexed by absolute block number. A journal waiting for recovery (incompat flag 0x4)
    /// returns an unreliable map instead of throwing.
    /// </summary>
    private static async Task<AllocationMap> ReadExt4AllocationMapAsync(LorvimexRandomAccessDevice device, PartitionRecord partition, CancellationToken cancellationToken)
    {
        var super = new byte[1024];
        await ReadExactlyAsync(device, super, partition.Offset + 1024, cancellationToken);
        if (BinaryPrimitives.ReadUInt16LittleEndian(super.AsSpan(56)) != 0xEF53)
            throw new InvalidDataException("Superbloco ext4 inválido.");
        var incompatible = BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(96));
        if ((incompatible & 0x4) != 0)
            return Unreliable(LorvimexFileSystemKind.Ext4, "ext4 requer recuperação do journal; usando RAW.");
        // Block size is 1024 shifted by the log value at 24; a value of 2 gives 4096.
        var blockSize = 1024 << checked((int)BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(24)));
        var blocksPerGroup = BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(32));
        var blocksLow = BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(4));
        var blocksHigh = super.Length >= 340 ? BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(336)) : 0;
        // With the 64-bit feature (incompat flag 0x80), the block count takes its high half from
        // 336 and descriptors are at least 64 bytes (size at 254). Otherwise descriptors are 32
        // bytes and the count is 32-bit.
        var blocks = (incompatible & 0x80) != 0 ? ((long)blocksHigh << 32) | blocksLow : blocksLow;
        var descriptorSize = (incompatible & 0x80) != 0 ? Math.Max(64, (int)BinaryPrimitives.ReadUInt16LittleEndian(super.AsSpan(254))) : 32;
        var firstDataBlock = (long)BinaryPrimitives.ReadUInt32LittleEndian(super.AsSpan(20));
        // Group count is rounded up: 1,000,000 blocks, first data block 0 and 32768 blocks per
        // group give 31 groups.
        var groupCount = (blocks - firstDataBlock + blocksPerGroup - 1) / blocksPerGroup;
        if (blocks <= 0 || blocks > int.MaxValue || blocksPerGroup == 0 || groupCount > 1_000_000)
            throw new InvalidDataException("Geometria ext4 fora dos limites suportados.");
        // The descriptor table starts in the block after the superblock: byte 2048 for 1 KiB
        // blocks, because the superblock fills block 1, and byte blockSize otherwise.
        var tableOffset = partition.Offset + (blockSize == 1024 ? 2048 : blockSize);
        var descriptors = new byte[checked((int)(groupCount * descriptorSize))];
        await ReadExactlyAsync(device, descriptors, tableOffset, cancellationToken);
        var map = new AllocationMap(blocks, blockSize, LorvimexFileSystemKind.Ext4);
        for (var group = 0L; group < groupCount; group++)
        {
            var descriptor = descriptors.AsSpan(checked((int)(group * descriptorSize)), descriptorSize);
            // Block-bitmap location: the low 32 bits are at descriptor offset 0, and for 64-byte
            // descriptors the high bits are at 32.
            long bitmapBlock = BinaryPrimitives.ReadUInt32LittleEndian(descriptor);
            if (descriptorSize >= 64)
                bitmapBlock |= (long)BinaryPrimitives.ReadUInt32LittleEndian(descriptor[32..]) << 32;
            var bitmap = new byte[blockSize];
            await ReadExactlyAsync(device, bitmap, partition.Offset + bitmapBlock * blockSize, cancellationToken);
            // The last group may be partial. In the example above, group 30 covers 1,000,000 -
            // 983,040 = 16,960 blocks.
            var groupBlocks = (int)Math.Min(blocksPerGroup, blocks - firstDataBlock - group * blocksPerGroup);
            // Bit n of the group bitmap, counted from the low bit of each byte, marks block
            // firstDataBlock + group × blocksPerGroup + n.
            for (var bit = 0; bit < groupBlocks; bit++)
                map[checked((int)(firstDataBlock + group * blocksPerGroup + bit))] = (bitmap[bit >> 3] & (1 << (bit & 7))) != 0;
        }
        partition.DataOffset = partition.Offset;
        // Blocks before firstDataBlock are in no bitmap, so they are copied as the metadata
        // prefix; with firstDataBlock 1 and 1 KiB blocks that is 1024 bytes.
        partition.MetadataLength = firstDataBlock * blockSize;
        return map;
    }

    /// <summary>
    /// Builds a one-cluster map flagged unreliable. BuildMetadataAsync reads only its flag and
    /// reason, then discards it.
    /// </summary>
    private static AllocationMap Unreliable(LorvimexFileSystemKind fileSystem, string reason)
    {
        return new AllocationMap(1, 4096, fileSystem) { IsReliable = false, FallbackReason = reason };
    }

    /// <summary>
    /// Clamps each extent to the device, drops empty ones, sorts by offset, and merges extents that
    /// overlap or touch; a merged extent keeps the first one's other fields. On a 1000-byte device,
    /// [900, +300) becomes [900, +100), [0, +10) with [10, +5) becomes [0, +15), and [0, +10) with
    /// [5, +20) becomes [0, +25).
    /// </summary>
    private static IReadOnlyList<LorvimexExtent> NormalizeExtents(IEnumerable<LorvimexExtent> source, long deviceLength)
    {
        var ordered = source
            .Select(item => item with { Offset = Math.Clamp(item.Offset, 0, deviceLength), Length = Math.Clamp(item.Length, 0, Math.Max(0, deviceLength - Math.Clamp(item.Offset, 0, deviceLength))) })
            .Where(item => item.Length > 0)
            .OrderBy(item => item.Offset)
            .ToArray();
        if (ordered.Length == 0)
            return Array.Empty<LorvimexExtent>();
        var merged = new List<LorvimexExtent>();
        var current = ordered[0];
        foreach (var next in ordered.Skip(1))
        {
            if (next.Offset <= current.Offset + current.Length)
                current = current with { Length = Math.Max(current.Offset + current.Length, next.Offset + next.Length) - current.Offset };
            else
            {
                merged.Add(current);
                current = next;
            }
        }
        merged.Add(current);
        return merged;
    }

    /// <summary>
    /// Returns the gaps before, between and after sorted, merged extents, up to the device length.
    /// Example: a 100-byte device with [10, +10) and [50, +10) gives [0, +10), [20, +30) and [60,
    /// +40).
    /// </summary>
    private static IReadOnlyList<LorvimexExtent> Complement(IReadOnlyList<LorvimexExtent> occupied, long deviceLength)
    {
        var zero = new List<LorvimexExtent>();
        long cursor = 0;
        foreach (var extent in occupied)
        {
            if (extent.Offset > cursor)
                zero.Add(new LorvimexExtent(cursor, extent.Offset - cursor));
            cursor = Math.Max(cursor, extent.Offset + extent.Length);
        }
        if (cursor < deviceLength)
            zero.Add(new LorvimexExtent(cursor, deviceLength - cursor));
        return zero;
    }

    /// <summary>
    /// Keeps reading until the buffer is full, because one device read may return fewer bytes. A
    /// zero-byte read throws EndOfStreamException, an IOException, which BuildMetadataAsync treats
    /// as a per-partition fallback when it is raised inside a reader.
    /// </summary>
    private static async Task ReadExactlyAsync(LorvimexRandomAccessDevice device, Memory<byte> buffer, long offset, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await device.ReadAsync(buffer[total..], offset + total, cancellationToken);
            if (read == 0)
                throw new EndOfStreamException();
            total += read;
        }
    }
}
