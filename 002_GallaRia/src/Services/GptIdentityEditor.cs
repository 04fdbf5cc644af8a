using System.Buffers.Binary;
using GallaRia.Engine;

namespace GallaRia.Services;

/// <summary>
/// Substitui os GUIDs da tabela GPT somente no staging
/// temporário, permitindo reduzir o alvo sem carregar no Windows a mesma
/// identidade que ainda está em uso no HD de origem.
/// </summary>
internal static class GptIdentityEditor
{
    private const int MinimumHeaderSize = 92;
    private const int MaximumEntryCount = 4096;
    private const int MinimumEntrySize = 128;
    private const int MaximumEntrySize = 4096;

    public static async Task<GptIdentitySnapshot> ApplyTemporaryIdentityAsync(
        LorvimexDeviceDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        GptLayout layout = await ReadLayoutAsync(descriptor, cancellationToken);
        Dictionary<int, Guid> originals = new();

        for (int index = 0; index < layout.EntryCount; index++)
        {
            Span<byte> entry = layout.PrimaryEntries.AsSpan(index * layout.EntrySize, layout.EntrySize);
            if (IsEmptyEntry(entry)) continue;
            originals[index] = new Guid(entry.Slice(16, 16));
            Guid.NewGuid().TryWriteBytes(entry.Slice(16, 16));
        }
        if (originals.Count == 0)
        {
            throw new InvalidOperationException("A GPT temporária não contém partições para receber uma identidade exclusiva.");
        }

        GptIdentitySnapshot snapshot = new(
            new Guid(layout.PrimaryHeader.AsSpan(56, 16)),
            originals);
        Guid.NewGuid().TryWriteBytes(layout.PrimaryHeader.AsSpan(56, 16));
        await WriteLayoutAsync(descriptor, layout, cancellationToken);
        return snapshot;
    }

    public static async Task RestoreIdentityAsync(
        LorvimexDeviceDescriptor descriptor,
        GptIdentitySnapshot snapshot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        GptLayout layout = await ReadLayoutAsync(descriptor, cancellationToken);
        snapshot.DiskGuid.TryWriteBytes(layout.PrimaryHeader.AsSpan(56, 16));
        foreach ((int index, Guid partitionGuid) in snapshot.PartitionGuids)
        {
            if (index < 0 || index >= layout.EntryCount)
            {
                throw new InvalidOperationException("A GPT temporária mudou a quantidade de entradas durante a redução.");
            }
            Span<byte> entry = layout.PrimaryEntries.AsSpan(index * layout.EntrySize, layout.EntrySize);
            if (!IsEmptyEntry(entry)) partitionGuid.TryWriteBytes(entry.Slice(16, 16));
        }
        await WriteLayoutAsync(descriptor, layout, cancellationToken);
    }

    private static async Task<GptLayout> ReadLayoutAsync(LorvimexDeviceDescriptor descriptor, CancellationToken cancellationToken)
    {
        const int maximumAttempts = 5;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await ReadLayoutOnceAsync(descriptor, cancellationToken);
            }
            catch (Exception exception) when (exception is GptIntegrityException or EndOfStreamException && attempt < maximumAttempts)
            {
                SmartDebugLog.Write(
                    descriptor.Id,
                    "gpt-identity",
                    $"leitura inconsistente, tentativa={attempt}: {exception.Message}");
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken);
            }
        }
    }

    private static async Task<GptLayout> ReadLayoutOnceAsync(LorvimexDeviceDescriptor descriptor, CancellationToken cancellationToken)
    {
        int sectorSize = Math.Max(512, descriptor.LogicalSectorSize);
        if (descriptor.Length < 4L * 1024 * 1024 || descriptor.Length % sectorSize != 0)
        {
            throw new InvalidOperationException("A geometria do staging GPT é inválida.");
        }

        using LorvimexRandomAccessDevice device = LorvimexRandomAccessDevice.OpenRead(descriptor);
        byte[] primaryHeader = new byte[sectorSize];
        await ReadExactlyAsync(device, primaryHeader, sectorSize, cancellationToken);
        ParsedHeader primary = ParseHeader(primaryHeader, descriptor.Length, sectorSize, 1UL);
        byte[] primaryEntries = new byte[primary.EntriesLength];
        await ReadExactlyAsync(
            device,
            primaryEntries,
            checked((long)primary.EntriesLba * sectorSize),
            cancellationToken);

        byte[] backupHeader = new byte[sectorSize];
        await ReadExactlyAsync(
            device,
            backupHeader,
            checked((long)primary.BackupLba * sectorSize),
            cancellationToken);
        ParsedHeader backup = ParseHeader(backupHeader, descriptor.Length, sectorSize, primary.BackupLba);
        if (backup.BackupLba != 1 ||
            backup.EntryCount != primary.EntryCount ||
            backup.EntrySize != primary.EntrySize ||
            backup.EntriesLength != primary.EntriesLength)
        {
            throw new InvalidOperationException("As tabelas GPT primária e de backup possuem geometrias diferentes.");
        }

        byte[] backupEntries = new byte[backup.EntriesLength];
        await ReadExactlyAsync(
            device,
            backupEntries,
            checked((long)backup.EntriesLba * sectorSize),
            cancellationToken);
        if (!primaryEntries.AsSpan().SequenceEqual(backupEntries))
        {
            throw new GptIntegrityException("As entradas GPT primária e de backup do staging não coincidem.");
        }
        ValidateCrc(primaryHeader, primaryEntries, primary, "primária");
        ValidateCrc(backupHeader, backupEntries, backup, "backup");

        byte[] headerCheck = new byte[sectorSize];
        await ReadExactlyAsync(device, headerCheck, sectorSize, cancellationToken);
        if (!headerCheck.AsSpan().SequenceEqual(primaryHeader))
        {
            throw new GptIntegrityException("A GPT mudou durante a leitura; aguardando uma tabela estável.");
        }

        return new GptLayout(
            primaryHeader,
            backupHeader,
            primaryEntries,
            primary.EntryCount,
            primary.EntrySize,
            primary.EntriesLba,
            backup.EntriesLba,
            primary.BackupLba,
            primary.HeaderSize,
            sectorSize);
    }

    private static async Task WriteLayoutAsync(
        LorvimexDeviceDescriptor descriptor,
        GptLayout layout,
        CancellationToken cancellationToken)
    {
        layout.PrimaryEntries.CopyTo(layout.BackupEntries, 0);
        layout.PrimaryHeader.AsSpan(56, 16).CopyTo(layout.BackupHeader.AsSpan(56, 16));
        uint entriesCrc = ComputeCrc32(layout.PrimaryEntries);
        BinaryPrimitives.WriteUInt32LittleEndian(layout.PrimaryHeader.AsSpan(88), entriesCrc);
        BinaryPrimitives.WriteUInt32LittleEndian(layout.BackupHeader.AsSpan(88), entriesCrc);
        UpdateHeaderCrc(layout.PrimaryHeader, layout.HeaderSize);
        UpdateHeaderCrc(layout.BackupHeader, layout.HeaderSize);

        // Em GPT, as duas entradas vêm antes do cabeçalho secundário. Cada
        // cabeçalho é gravado apenas depois que a sua referência já pode ser
        // lida; o primário só troca os GUIDs após as entradas novas caírem.
        using (LorvimexRandomAccessDevice writable = OpenWritableDevice(descriptor))
        {
            await writable.WriteAsync(
                layout.BackupEntries,
                checked((long)layout.BackupEntriesLba * layout.SectorSize),
                cancellationToken);
            await writable.WriteAsync(
                layout.BackupHeader,
                checked((long)layout.BackupHeaderLba * layout.SectorSize),
                cancellationToken);
            await writable.WriteAsync(
                layout.PrimaryEntries,
                checked((long)layout.PrimaryEntriesLba * layout.SectorSize),
                cancellationToken);
            await writable.WriteAsync(layout.PrimaryHeader, layout.SectorSize, cancellationToken);
            await writable.FlushAsync(cancellationToken);
        }

        GptLayout written = await ReadLayoutAsync(descriptor, cancellationToken);
        if (!written.PrimaryHeader.AsSpan(56, 16)
                .SequenceEqual(layout.PrimaryHeader.AsSpan(56, 16)) ||
            !written.PrimaryEntries.AsSpan().SequenceEqual(layout.PrimaryEntries))
        {
            throw new IOException("A identidade GPT temporária não pôde ser relida do staging.");
        }
    }

    private static LorvimexRandomAccessDevice OpenWritableDevice(LorvimexDeviceDescriptor descriptor)
    {
        return LorvimexRandomAccessDevice.OpenWrite(
            descriptor,
            new LorvimexEngineOptions
            {
                AllowPhysicalTargetWrite = true,
                PhysicalTargetConfirmation = descriptor.Id,
                UseDirectIo = false,
                IoTimeout = TimeSpan.FromMinutes(2)
            });
    }

    private static async Task ReadExactlyAsync(
        LorvimexRandomAccessDevice device,
        Memory<byte> buffer,
        long offset,
        CancellationToken cancellationToken)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = await device.ReadAsync(buffer[total..], offset + total, cancellationToken);
            if (read <= 0) throw new EndOfStreamException("A tabela GPT temporária terminou antes do esperado.");
            total += read;
        }
    }

    private static ParsedHeader ParseHeader(
        ReadOnlySpan<byte> header,
        long diskLength,
        int sectorSize,
        ulong expectedCurrentLba)
    {
        if (header.Length < sectorSize || !header[..8].SequenceEqual("EFI PART"u8))
        {
            throw new InvalidOperationException("O cabeçalho GPT não foi encontrado no staging.");
        }

        int headerSize = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header[12..]));
        ulong currentLba = BinaryPrimitives.ReadUInt64LittleEndian(header[24..]);
        ulong backupLba = BinaryPrimitives.ReadUInt64LittleEndian(header[32..]);
        ulong entriesLba = BinaryPrimitives.ReadUInt64LittleEndian(header[72..]);
        int entryCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header[80..]));
        int entrySize = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header[84..]));
        if (headerSize < MinimumHeaderSize ||
            headerSize > sectorSize ||
            currentLba != expectedCurrentLba ||
            backupLba >= (ulong)(diskLength / sectorSize) ||
            entriesLba < 2 ||
            entryCount <= 0 ||
            entryCount > MaximumEntryCount ||
            entrySize < MinimumEntrySize ||
            entrySize > MaximumEntrySize)
        {
            throw new InvalidOperationException("O cabeçalho GPT temporário contém dimensões inválidas.");
        }

        int entriesLength = checked(entryCount * entrySize);
        if (checked((long)entriesLba * sectorSize + entriesLength) > diskLength)
        {
            throw new InvalidOperationException("As entradas GPT temporárias ultrapassam o staging.");
        }
        return new ParsedHeader(headerSize, currentLba, backupLba, entriesLba, entryCount, entrySize, entriesLength);
    }

    private static void ValidateCrc(
        byte[] header,
        byte[] entries,
        ParsedHeader parsed,
        string table)
    {
        uint expectedEntriesCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(88));
        uint actualEntriesCrc = ComputeCrc32(entries);
        if (expectedEntriesCrc != actualEntriesCrc)
        {
            throw new GptIntegrityException(
                $"O CRC das entradas GPT {table} é inválido (esperado {expectedEntriesCrc:X8}, lido {actualEntriesCrc:X8}).");
        }

        uint expectedHeaderCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        byte[] copy = header.AsSpan(0, parsed.HeaderSize).ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(copy.AsSpan(16), 0);
        if (expectedHeaderCrc != ComputeCrc32(copy))
        {
            throw new GptIntegrityException($"O CRC do cabeçalho GPT {table} é inválido.");
        }
    }

    private static void UpdateHeaderCrc(byte[] header, int headerSize)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(
            header.AsSpan(16),
            ComputeCrc32(header.AsSpan(0, headerSize)));
    }

    private static uint ComputeCrc32(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0xFFFFFFFFU;
        foreach (byte value in bytes)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ (0xEDB88320U & (uint)-(int)(crc & 1));
        }
        return ~crc;
    }

    private static bool IsEmptyEntry(ReadOnlySpan<byte> entry) =>
        entry[..16].IndexOfAnyExcept((byte)0) < 0;

    private sealed class GptIntegrityException(string message) : InvalidOperationException(message);

    private sealed record ParsedHeader(
        int HeaderSize,
        ulong CurrentLba,
        ulong BackupLba,
        ulong EntriesLba,
        int EntryCount,
        int EntrySize,
        int EntriesLength);

    private sealed record GptLayout(
        byte[] PrimaryHeader,
        byte[] BackupHeader,
        byte[] PrimaryEntries,
        int EntryCount,
        int EntrySize,
        ulong PrimaryEntriesLba,
        ulong BackupEntriesLba,
        ulong BackupHeaderLba,
        int HeaderSize,
        int SectorSize)
    {
        public byte[] BackupEntries { get; } = new byte[PrimaryEntries.Length];
    }
}

/// <summary>GUIDs originais do disco e de cada entrada GPT (por índice) antes da identidade temporária.</summary>
internal sealed record GptIdentitySnapshot(Guid DiskGuid, IReadOnlyDictionary<int, Guid> PartitionGuids);
