/*
 * Startup splash window with two themes, "light" and "dark-liquid". The constructor fixes the
 * theme once. It then restyles the named XAML elements for the dark theme and loads the matching
 * logo file from the application's assets folder. ApplyTheme and LoadLogo both read `_theme` and
 * touch named elements, so they run only after InitializeComponent.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GallaRia;

public partial class SplashWindow : Window
{
    private readonly string _theme;

    public SplashWindow(string theme = "light")
    {
        // Any input other than "dark-liquid", in any letter case, falls back to "light". That
        // includes null, because the static string.Equals accepts it. Later comparisons can
        // therefore use plain ==.
        _theme = string.Equals(theme, "dark-liquid", StringComparison.OrdinalIgnoreCase)
            ? "dark-liquid"
            : "light";
        InitializeComponent();
        ApplyTheme();
        LoadLogo();
    }

    private void LoadLogo()
    {
        var logoName = _theme == "dark-liquid"
            ? "logo-lorvimex-liquid-glass-menu.png"
            : "logo-gallaria.png";
        // The path is built from the executable's base directory, so it does not depend on the
        // current working directory. If the file is missing, SplashLogo keeps whatever source the
        // XAML gives it.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "assets", logoName);
        if (File.Exists(logoPath))
        {
            SplashLogo.Source = new BitmapImage(new Uri(logoPath, UriKind.Absolute));
        }
    }

    private void ApplyTheme()
    {
        // The light theme uses the XAML defaults unchanged. Only the dark theme overrides colours,
        // visibility and the logo width.
        if (_theme != "dark-liquid")
        {
            return;
        }

        Background = BrushFrom("#05070F");
        DarkAtmosphere.Visibility = Visibility.Visible;
        DarkSystemLabel.Visibility = Visibility.Visible;
        SplashShell.Background = new LinearGradientBrush(
            new GradientStopCollection
            {
                new((Color)ColorConverter.ConvertFromString("#05070F"), 0),
                new((Color)ColorConverter.ConvertFromString("#080A18"), .58),
                new((Color)ColorConverter.ConvertFromString("#16071D"), 1)
            },
            new Point(0, 0),
            new Point(1, 1));
        LogoRing.Stroke = BrushFrom("#8838BDF8");
        LogoRing.StrokeThickness = 1.4;
        GlowDot.Fill = BrushFrom("#F72585");
        StatusText.Foreground = BrushFrom("#E7ECFF");
        ProgressTrack.Background = BrushFrom("#B00A1329");
        ProgressTrack.BorderBrush = BrushFrom("#7A315FCB");
        FooterPill.Background = BrushFrom("#B00A1329");
        FooterPill.BorderBrush = BrushFrom("#75436DB6");
        FooterIcon.Background = BrushFrom("#6D41FF");
        FooterLabel.Foreground = BrushFrom("#9CA3AF");
        FooterName.Foreground = BrushFrom("#F72585");
        SplashLogo.Width = 266;
    }

    /// <summary>
    /// Parses a "#AARRGGBB" or "#RRGGBB" string into a brush and freezes it. A frozen brush cannot
    /// be modified afterwards.
    /// </summary>
    private static SolidColorBrush BrushFrom(string colorText)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorText));
        brush.Freeze();
        return brush;
    }
}
