/*
 * Turns one connected WinPE media record into display strings for the creator window: a title, two
 * UID labels, a licence line, and one row per recorded image with its formatted duration.
 */
using System.Globalization;
using GallaRia.Services;

namespace GallaRia.ViewModels;

/// <summary>One connected WinPE media in the creator window: its UIDs, licence state and the images it recorded.</summary>
public sealed class WinPeMediaStatusViewModel(WinPeConnectedMedia media)
{
    /// <summary>
    /// Only a MediaKind of exactly "iso" shows ISO; any other value, including null, shows USB.
    /// </summary>
    public string Title { get; } = $"{LocalizationService.Translate("Mídia")} {(media.Manifest.MediaKind == "iso" ? "ISO" : "USB")} · {media.Manifest.SourceMachineName}";
    public string WinPeUidLabel { get; } = "UID do WinPE: " + media.Manifest.InstanceId;
    public string MediaUidLabel { get; } = "UID da mídia: " + media.Manifest.MediaUid;

    /// <summary>
    /// The checks run in order: a hardware mismatch overrides everything, then an expired licence,
    /// then lifetime ownership. Only the last branch reads LicenseExpiresAtUtc, through the
    /// null-forgiving operator.
    /// </summary>
    public string LicenseLabel { get; } = !media.HardwareIdentityMatches
        ? "Mídia física diferente da autorizada"
        : !WinPeManifestService.IsLicenseFresh(media.Manifest)
            ? LocalizationService.Translate("Licença expirada")
            : media.Manifest.OwnerLifetime
                ? LocalizationService.Translate("Licença vitalícia")
                : "Autorizada até " + media.Manifest.LicenseExpiresAtUtc!.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);

    public IReadOnlyList<WinPeImageStatusItem> Images { get; } =
        media.Images.Select(image => new WinPeImageStatusItem(image)).ToArray();
}

public sealed class WinPeImageStatusItem(WinPeImageRecord record)
{
    public string ImageName { get; } = record.ImageName;
    public string DurationLabel { get; } = FormatDuration(TimeSpan.FromMilliseconds(record.DurationMilliseconds));

    /// <summary>
    /// TotalHours keeps counting past a day, so 90,061,000 ms formats as 25:01:01 instead of
    /// wrapping to 01:01:01.
    /// </summary>
    private static string FormatDuration(TimeSpan duration) =>
        $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
}
