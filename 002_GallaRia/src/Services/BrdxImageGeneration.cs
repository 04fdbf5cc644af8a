/*
 * Tells apart the two image generations, Legacy and Canonical.
 */
namespace GallaRia.Services;

public enum BrdxImageGeneration {
    Legacy,
    Canonical,
    BrdxCompatibility = Legacy,
    BrdxPortable = Canonical
}
