/*
 * Turns four-part 13.x version strings, whose minor number is ten times the displayed minor, into
 * display form; anything unparsable, not major 13 or with an unlisted minor is returned unchanged.
 */
namespace GallaRia.Services;

public static class ProductVersion
{
    public const string Display = "13.12";
    public const string Numeric = "13.120.0";

    public static string ToDisplay(string version)
    {
        if (!System.Version.TryParse(version, out var parsed) || parsed.Major != 13)
            return version;
        // For example, "13.120.0" becomes "13.12", "13.110.3" becomes "13.11.3", and "13.55.0"
        // stays as given.
        var display = parsed.Minor switch
        {
            50 => "13.5",
            60 => "13.6",
            70 => "13.7",
            80 => "13.8",
            90 => "13.9",
            100 => "13.10",
            110 => "13.11",
            120 => Display,
            _ => null
        };
        if (display is null) return version;
        if (parsed.Revision > 0)
            return $"{display}.{Math.Max(0, parsed.Build)}.{parsed.Revision}";
        return parsed.Build > 0 ? $"{display}.{parsed.Build}" : display;
    }
}
