namespace GallaRia.Engine;

/// <summary>
/// Represents an attribute entry.
/// </summary>
/// <param name="Type">The attribute type</param>
/// <param name="NameLength">The length of the name, in characters.</param>
/// <param name="Attribute">Attribute data.</param>
internal readonly record struct NtfsAttributeEntry(
    uint Type,
    byte NameLength,
    NtfsAttribute Attribute
);
