/*
 * Keeps one allocated/free bit per cluster of a volume and turns those bits into byte extents for
 * the caller. The bits are loaded from a least-significant-bit-first bitmap and can then have a
 * transient file's clusters cleared. Occupied extents may then be merged across small gaps. All
 * methods share the single BitArray, so exclusions must follow the bitmap load, which overwrites
 * every bit.
 */
using System.Collections;
using System.IO;

namespace GallaRia.Engine;

public sealed class AllocationMap
{
    private readonly BitArray allocatedBits;

    public AllocationMap(long totalClusters, int clusterSizeBytes, LorvimexFileSystemKind fileSystem)
    {
        // BitArray is sized and indexed by int, so the cluster count must fit in one.
        if (totalClusters <= 0 || totalClusters > int.MaxValue || clusterSizeBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(totalClusters));

        TotalClusters = totalClusters;
        ClusterSizeBytes = clusterSizeBytes;
        FileSystem = fileSystem;
        allocatedBits = new BitArray((int)totalClusters);
    }

    public long TotalClusters { get; }
    public int ClusterSizeBytes { get; }
    public LorvimexFileSystemKind FileSystem { get; }

    /// <summary>
    /// Stays true unless the bitmap is too short, in which case FallbackReason explains the
    /// conservative fill.
    /// </summary>
    public bool IsReliable { get; set; } = true;
    public string FallbackReason { get; set; } = "";
    public long TransientExcludedBytes { get; private set; }
    private readonly List<string> transientExcludedFiles = new();
    public IReadOnlyList<string> TransientExcludedFiles => transientExcludedFiles;

    public long AllocatedClusterCount
    {
        get
        {
            long count = 0;
            foreach (bool allocated in allocatedBits)
                if (allocated) count++;
            return count;
        }
    }

    public bool this[int cluster]
    {
        get => allocatedBits[cluster];
        set => allocatedBits[cluster] = value;
    }

    public void SetAllocatedFromBitmap(ReadOnlySpan<byte> bitmap)
    {
        // Rounds up to whole bytes, e.g. 20 clusters need (20 + 7) / 8 = 3 bytes.
        int expectedBytes = checked(allocatedBits.Length + 7) / 8;
        if (bitmap.Length < expectedBytes)
        {
            IsReliable = false;
            FallbackReason = "$Bitmap não cobre todos os clusters; bits ausentes foram tratados como ocupados.";
            // Marking everything occupied means no cluster that might hold data is reported free.
            allocatedBits.SetAll(true);
            return;
        }

        for (int cluster = 0; cluster < allocatedBits.Length; cluster++)
        {
            int byteIndex = cluster >> 3;
            // Cluster 10 reads byte 1 with mask 1 << 2 = 4.
            allocatedBits[cluster] = (bitmap[byteIndex] & 1 << (cluster & 7)) != 0;
        }
    }

    internal void ExcludeTransientFile(string fileName, IReadOnlyList<NtfsDataRun> runs)
    {
        if (string.IsNullOrWhiteSpace(fileName) || runs.Count == 0)
            return;

        // Every extent is checked before any bit changes, so a bad extent throws with the map
        // untouched.
        foreach (NtfsDataRun extent in runs)
        {
            if (extent.Lcn < 0 || extent.ClusterCount <= 0 ||
                extent.Lcn >= TotalClusters || extent.ClusterCount > TotalClusters - extent.Lcn)
                throw new InvalidDataException($"Extensão de {fileName} está fora do volume NTFS.");
        }

        long excludedClusters = 0;
        foreach (NtfsDataRun extent in runs)
        {
            for (long cluster = extent.Lcn; cluster < extent.Lcn + extent.ClusterCount; cluster++)
            {
                int index = checked((int)cluster);
                // Only clusters still marked allocated are counted, so overlapping runs or
                // repeated calls do not count bytes twice.
                if (!allocatedBits[index])
                    continue;
                allocatedBits[index] = false;
                excludedClusters++;
            }
        }

        if (excludedClusters <= 0)
            return;

        // Accumulates across calls, e.g. 3 newly cleared clusters of 4096 bytes add 12288.
        TransientExcludedBytes = checked(TransientExcludedBytes + excludedClusters * ClusterSizeBytes);
        // Each name is listed once, compared without regard to case.
        if (!transientExcludedFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase))
            transientExcludedFiles.Add(fileName);
    }

    public IReadOnlyList<LorvimexExtent> GetOccupiedRanges(long partitionOffset, long coalescingThresholdBytes, int partitionNumber)
    {
        var raw = BuildRanges(wantedValue: true, partitionOffset, partitionNumber);
        // With fewer than two ranges or a threshold of zero or less, there is nothing to merge.
        if (raw.Count < 2 || coalescingThresholdBytes <= 0)
            return raw;

        var merged = new List<LorvimexExtent>(raw.Count);
        LorvimexExtent current = raw[0];

        for (int i = 1; i < raw.Count; i++)
        {
            LorvimexExtent next = raw[i];
            long gap = next.Offset - (current.Offset + current.Length);

            // The gap bytes become part of the merged extent: with 4096-byte clusters, ranges at 0
            // and 12288 leave a gap of 8192, so a threshold of 8192 gives one extent at 0 of
            // length 16384.
            if (gap >= 0 && gap <= coalescingThresholdBytes)
                current = current with { Length = next.Offset + next.Length - current.Offset };
            else
            {
                merged.Add(current);
                current = next;
            }
        }

        merged.Add(current);
        return merged;
    }

    public IReadOnlyList<LorvimexExtent> GetFreeRanges(long partitionOffset, int partitionNumber) =>
        BuildRanges(wantedValue: false, partitionOffset, partitionNumber);

    /// <summary>
    /// Scans for maximal runs of bits equal to wantedValue and converts each run to a byte offset
    /// and length, computed in long so large volumes do not overflow int.
    /// </summary>
    private List<LorvimexExtent> BuildRanges(bool wantedValue, long partitionOffset, int partitionNumber)
    {
        var ranges = new List<LorvimexExtent>();
        int cluster = 0;

        while (cluster < allocatedBits.Length)
        {
            while (cluster < allocatedBits.Length && allocatedBits[cluster] != wantedValue)
                cluster++;

            int startCluster = cluster;
            while (cluster < allocatedBits.Length && allocatedBits[cluster] == wantedValue)
                cluster++;

            // This is false only when the skip loop reached the end without finding another run.
            if (cluster > startCluster)
            {
                ranges.Add(new LorvimexExtent(
                    partitionOffset + startCluster * (long)ClusterSizeBytes,
                    (cluster - startCluster) * (long)ClusterSizeBytes,
                    FileSystem,
                    partitionNumber));
            }
        }

        return ranges;
    }
}
