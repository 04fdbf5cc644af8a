/*
 * Modal prompt announcing an available update. The constructor binds translated texts, plus the
 * version number formatted into its label, through an anonymous DataContext object. It also sets
 * the main window as owner. The two buttons report the user's choice through DialogResult.
 */
using System.Windows;
using GallaRia.Services;

namespace GallaRia;

public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow(string version)
    {
        InitializeComponent();
        // The anonymous type exposes read-only properties that XAML bindings can read by name.
        // Version formats its translated pattern with the passed version, e.g. "2.1" fills the {0}
        // slot.
        DataContext = new
        {
            Title = LocalizationService.Translate("Atualização disponível"),
            HeroTitle = LocalizationService.Translate("Nova versão pronta"),
            HeroCopy = LocalizationService.Translate("Atualize imediatamente ou continue trabalhando."),
            Version = string.Format(LocalizationService.Translate("Versão {0}"), version),
            Badge = LocalizationService.Translate("UPDATE"),
            TeamLine = LocalizationService.Translate("Equipe Exemplo Soluções"),
            WebsiteLine = LocalizationService.Translate("www.exemplo-solucoes.example"),
            Later = LocalizationService.Translate("Depois"),
            Install = LocalizationService.Translate("Baixar e instalar")
        };
        // The null-conditional leaves Owner null when there is no current Application.
        Owner = Application.Current?.MainWindow;
    }

    private void InstallClick(object sender, RoutedEventArgs e)
    {
        // When the window was opened with ShowDialog, setting DialogResult closes it. ShowDialog
        // then returns true; LaterClick makes it return false.
        DialogResult = true;
    }

    private void LaterClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
