/*
 * Preset status badges for a path: each factory method returns a new PathStatus with its kind,
 * label and a background and foreground brush built from hex strings.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace GallaRia.Models;

public sealed class PathStatus
{
    public string Label { get; init; } = "";
    public Brush Background { get; init; } = Brushes.Transparent;
    public Brush Foreground { get; init; } = Brushes.Black;
    public PathStatusKind Kind { get; init; }

    public static PathStatus Synced()
    {
        return new PathStatus
        {
            Kind = PathStatusKind.Synced,
            Label = "Sincronizado",
            Background = BrushFrom("#DDF6ED"),
            Foreground = BrushFrom("#0EA37A")
        };
    }

    public static PathStatus Missing()
    {
        return new PathStatus
        {
            Kind = PathStatusKind.Missing,
            Label = "Não encontrado",
            Background = BrushFrom("#FDE8E4"),
            Foreground = BrushFrom("#C2412D")
        };
    }

    public static PathStatus Unavailable()
    {
        return new PathStatus
        {
            Kind = PathStatusKind.Unavailable,
            Label = "Aguardando unidade",
            Background = BrushFrom("#FFF4D6"),
            Foreground = BrushFrom("#A15C00")
        };
    }

    /// <summary>
    /// Freezing makes the brush immutable, so it can be used from threads other than the one that
    /// created it; the cast assumes the hex string parses to a solid colour.
    /// </summary>
    private static Brush BrushFrom(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
}
