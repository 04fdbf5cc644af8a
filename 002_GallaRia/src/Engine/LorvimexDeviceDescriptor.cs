/*
 * Describes one storage target, either an image file or a physical disk, with its identity, size,
 * sector geometry and flags. The File and PhysicalDisk factories fill in paths, names and
 * defaults, and WithPhysicalDiskNumber renumbers a physical disk descriptor.
 */
namespace GallaRia.Engine;

public sealed record LorvimexDeviceDescriptor
{
    public string Id { get; init; } = "";
    public string Path { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Model { get; init; } = "";
    public string Serial { get; init; } = "";
    public string PnpDeviceId { get; init; } = "";
    public string BusId { get; init; } = "local";
    public long Length { get; init; }
    public int LogicalSectorSize { get; init; } = 512;
    public int PhysicalSectorSize { get; init; } = 4096;
    public bool IsPhysical { get; init; }
    public bool IsSystem { get; init; }
    public bool IsReadOnly { get; init; }
    public bool IsBlank { get; init; }
    public IReadOnlyList<LorvimexReadMapping> ReadMappings { get; init; } = [];

    /// <summary>
    /// Id defaults to the bare file name while Path is made absolute. If no length is given and the
    /// file does not exist, Length is 0 and IsBlank is true.
    /// </summary>
    public static LorvimexDeviceDescriptor File(string path, long? length = null, string? id = null) => new()
    {
        Id = id ?? System.IO.Path.GetFileName(path),
        Path = System.IO.Path.GetFullPath(path),
        DisplayName = System.IO.Path.GetFileName(path),
        Length = length ?? (System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0),
        LogicalSectorSize = 512,
        PhysicalSectorSize = 4096,
        BusId = "file",
        IsPhysical = false,
        IsBlank = !System.IO.File.Exists(path)
    };

    /// <summary>
    /// For example, diskNumber 3 gives Id "PhysicalDrive3" and Path \\.\PhysicalDrive3. A sector
    /// size of zero or less becomes 512 logical or 4096 physical, and a blank busId becomes
    /// "physical".
    /// </summary>
    public static LorvimexDeviceDescriptor PhysicalDisk(int diskNumber, long length, int logicalSectorSize, int physicalSectorSize, string model, string serial, string busId = "", bool isSystem = false, bool isBlank = false) => new()
    {
        Id = $"PhysicalDrive{diskNumber}",
        Path = $"\\\\.\\PhysicalDrive{diskNumber}",
        DisplayName = $"Disco {diskNumber} - {model}",
        Model = model,
        Serial = serial,
        BusId = string.IsNullOrWhiteSpace(busId) ? "physical" : busId,
        Length = length,
        LogicalSectorSize = logicalSectorSize > 0 ? logicalSectorSize : 512,
        PhysicalSectorSize = physicalSectorSize > 0 ? physicalSectorSize : 4096,
        IsPhysical = true,
        IsSystem = isSystem,
        IsBlank = isBlank
    };

    /// <summary>
    /// Only Id, Path and DisplayName change; the with copy keeps every other field, such as Serial,
    /// Length and ReadMappings. File descriptors come back unchanged.
    /// </summary>
    public LorvimexDeviceDescriptor WithPhysicalDiskNumber(int diskNumber) =>
        IsPhysical
            ? this with
            {
                Id = $"PhysicalDrive{diskNumber}",
                Path = $"\\\\.\\PhysicalDrive{diskNumber}",
                DisplayName = $"Disco {diskNumber} - {Model}"
            }
            : this;
}
