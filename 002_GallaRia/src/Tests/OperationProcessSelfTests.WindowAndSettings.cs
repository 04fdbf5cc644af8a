/*
 * Checks the clone-progress screens, theme switching, page typography, window sizing, version
 * metadata and settings storage. Most checks read the app's XAML, C# and project files as text and
 * assert that exact fragments are present or absent. A few call the MainWindow sizing helpers,
 * ApplicationSettingsStore and HistoryStore directly. Every text check is an ordinal substring
 * match, so renaming, reformatting or re-quoting an attribute fails a check even when behaviour is
 * unchanged, and a fragment found anywhere in its file satisfies it. Each check takes the shared
 * root and returns a completed Task; only the settings check writes under root.
 */
using System.Windows;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Covers the three overlay variants (neon, HUD, classic), their host window and its
    /// code-behind, the completion view, two drawing controls, the operation view model and the
    /// splash window; each file is read once and reused by the assertions below.
    /// </summary>
    private static Task ProgressOverlayVisualContract(string root)
    {
        var neonXaml = File.ReadAllText(FindRepositoryFile(Path.Combine("Views", "CloneProcessOverlay.xaml")));
        var hudXaml = File.ReadAllText(FindRepositoryFile(Path.Combine("Views", "CloneProcessHudOverlay.xaml")));
        var classicXaml = File.ReadAllText(FindRepositoryFile(Path.Combine("Views", "CloneProcessOverlayClassic.xaml")));
        var mainWindowXaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var mainWindowCode = File.ReadAllText(FindRepositoryFile("MainWindow.xaml.cs"));
        var completionXaml = File.ReadAllText(FindRepositoryFile(Path.Combine("Views", "CloneCompletedView.xaml")));
        var completionBurst = File.ReadAllText(FindRepositoryFile(Path.Combine("Controls", "CompletionBurstControl.cs")));
        var ring = File.ReadAllText(FindRepositoryFile(Path.Combine("Controls", "CloneProgressRing.cs")));
        var viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "OperationProcessViewModel.cs")));
        var splashXaml = File.ReadAllText(FindRepositoryFile("SplashWindow.xaml"));
        var splashCode = File.ReadAllText(FindRepositoryFile("SplashWindow.xaml.cs"));

        // The HUD must define its own grid brush and brand gradient with three stop colours
        // spelled exactly as uppercase ARGB literals. It must bind the one-way interpolated
        // VisualProgress and its text rather than raw progress.
        Assert(hudXaml.Contains("x:Key=\"HudGridBrush\"", StringComparison.Ordinal)
               && hudXaml.Contains("x:Key=\"HudBrandGradient\"", StringComparison.Ordinal)
               && hudXaml.Contains("Color=\"#FF2448D8\"", StringComparison.Ordinal)
               && hudXaml.Contains("Color=\"#FF7C3AED\"", StringComparison.Ordinal)
               && hudXaml.Contains("Color=\"#FFEC4899\"", StringComparison.Ordinal)
               && hudXaml.Contains("Text=\"{Binding ProgressContextTitle}\"", StringComparison.Ordinal)
               && hudXaml.Contains("Progress=\"{Binding VisualProgress, Mode=OneWay}\"", StringComparison.Ordinal)
               && hudXaml.Contains("Text=\"{Binding VisualProgressText}\"", StringComparison.Ordinal),
            "HUD deve ter identidade própria e usar o progresso visual interpolado");
        // Pins the 76-point percentage font, the HUD progress style and palette flag, the radar
        // sweep and alert elements, and the rate and ETA bindings. ProgressContextTitle is also
        // required in the view model so the HUD title binding has a source.
        Assert(hudXaml.Contains("FontSize=\"76\"", StringComparison.Ordinal)
               && hudXaml.Contains("Style=\"{StaticResource HudProgressStyle}\"", StringComparison.Ordinal)
               && hudXaml.Contains("UseHudPalette=\"True\"", StringComparison.Ordinal)
               && hudXaml.Contains("RadarSweepTransform", StringComparison.Ordinal)
               && hudXaml.Contains("HudAlert", StringComparison.Ordinal)
               && hudXaml.Contains("Text=\"{Binding TransferRateText}\"", StringComparison.Ordinal)
               && hudXaml.Contains("Visibility=\"{Binding EtaVisibility}\"", StringComparison.Ordinal)
               && hudXaml.Contains("TextWrapping=\"Wrap\"", StringComparison.Ordinal)
               && viewModel.Contains("ProgressContextTitle", StringComparison.Ordinal),
            "informações ativas, progresso parcial, textos sem corte e ETA devem permanecer visíveis no novo painel");
        // Both overlays must wrap the combined-progress title and state; in the HUD a MaxHeight of
        // 48 bounds the wrapped block, which the message equates to two lines.
        Assert(hudXaml.Contains("MaxHeight=\"48\"", StringComparison.Ordinal)
               && hudXaml.Contains("TextWrapping=\"Wrap\"", StringComparison.Ordinal)
               && classicXaml.Contains("ActiveRestoreTargetLabel", StringComparison.Ordinal)
               && classicXaml.Contains("TextWrapping=\"Wrap\"", StringComparison.Ordinal),
            "título e estado do progresso combinado devem quebrar em duas linhas nos dois temas");
        // The phrase must not occur anywhere in the view model text, comments included.
        Assert(!viewModel.Contains("Tudo certo", StringComparison.Ordinal),
            "a conclusão não deve mais exibir o texto Tudo certo");
        // The main window hosts both the classic overlay and the HUD, with the HUD named
        // CloneProcessOverlay, switched through DataContext.IsDarkLiquidTheme, while the neon
        // overlay keeps its gradient. The Visible setter and the False trigger value are matched
        // separately, so they are only proven to exist somewhere in MainWindow.xaml.
        Assert(neonXaml.Contains("x:Key=\"NeonGradient\"", StringComparison.Ordinal)
               && classicXaml.Contains("DynamicResource ProgressBackdrop", StringComparison.Ordinal)
               && classicXaml.Contains("DynamicResource ProgressBrandGradient", StringComparison.Ordinal)
               && mainWindowXaml.Contains("ClassicCloneProcessOverlay", StringComparison.Ordinal)
               && mainWindowXaml.Contains("CloneProcessHudOverlay x:Name=\"CloneProcessOverlay\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("<Setter Property=\"Visibility\" Value=\"Visible\" />", StringComparison.Ordinal)
               && mainWindowXaml.Contains("Value=\"False\">", StringComparison.Ordinal)
               && mainWindowXaml.Contains("DataContext.IsDarkLiquidTheme", StringComparison.Ordinal),
            "modo claro deve usar o progresso clássico, o escuro deve usar o HUD e o neon anterior deve ficar preservado");
        // Confirmation dialogs must inherit the themed Text brush through TextElement.Foreground
        // and template bindings; the fixed grey foreground is forbidden anywhere in the window so
        // dark mode keeps readable text.
        Assert(mainWindowXaml.Contains("<Setter Property=\"TextElement.Foreground\" Value=\"{DynamicResource Text}\" />", StringComparison.Ordinal)
               && mainWindowXaml.Contains("Text=\"Confirmar restauração\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("Text=\"Confirmar clonagem\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("Foreground=\"{TemplateBinding Foreground}\"", StringComparison.Ordinal)
               && !mainWindowXaml.Contains("Foreground=\"#596277\"", StringComparison.Ordinal),
            "todas as confirmações devem herdar uma cor de texto legível no modo escuro");
        // Dark navigation requires the top menu, dashboard art elements and their image names in
        // code-behind, the history filter binding, and a conditional producing a zero-width
        // GridLength, which the message ties to dropping the sidebar.
        Assert(mainWindowXaml.Contains("x:Name=\"DarkTopNavigation\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("x:Key=\"DarkTopNavButtonStyle\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("x:Key=\"DarkHistoryCardTemplate\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("Text=\"Central de recuperação\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("x:Name=\"DarkDashboardVault\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("x:Name=\"DarkDashboardShield\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("ItemsSource=\"{Binding HistoryFilterOptions}\"", StringComparison.Ordinal)
               && mainWindowXaml.Contains("Text=\"C L O N E M A S T E R +\"", StringComparison.Ordinal)
               && mainWindowCode.Contains("dark-dashboard-vault.png", StringComparison.Ordinal)
               && mainWindowCode.Contains("dark-dashboard-shield.png", StringComparison.Ordinal)
               && mainWindowCode.Contains("? new GridLength(0)", StringComparison.Ordinal),
            "modo escuro deve usar o menu superior e reproduzir o painel futurista de referência sem manter a barra lateral");
        // The ambient sound player type must not be referenced at all from the code-behind.
        Assert(!mainWindowCode.Contains("ProgressSoundscapePlayer", StringComparison.Ordinal),
            "a tela de progresso não deve iniciar o efeito sonoro ambiente contínuo");
        // With a minimum frame time of 1/90 s (about 11.1 ms), work runs only once the accumulator
        // reaches it. An equal RenderingTime marks a repeated frame, and the overlay IsVisible
        // reads keep hidden panels idle.
        Assert(mainWindowCode.Contains("MinimumAnimationFrameSeconds = 1d / 90d", StringComparison.Ordinal)
               && mainWindowCode.Contains("_animationAccumulator < MinimumAnimationFrameSeconds", StringComparison.Ordinal)
               && mainWindowCode.Contains("frame.RenderingTime == _lastCompositionRenderingTime", StringComparison.Ordinal)
               && mainWindowCode.Contains("CloneProcessOverlay.IsVisible", StringComparison.Ordinal)
               && mainWindowCode.Contains("ClassicCloneProcessOverlay.IsVisible", StringComparison.Ordinal),
            "o relógio deve preservar o ritmo da animação sem repetir quadros nem atualizar painéis ocultos");
        // The dark splash animates named elements through a RenderTransform property path.
        // Requiring DarkScanBeamElement while forbidding x:Name DarkScanBeam keeps the storyboard
        // off a named transform, which the message ties to not freezing Freezables.
        Assert(splashXaml.Contains("DarkAtmosphere", StringComparison.Ordinal)
               && splashXaml.Contains("DarkOrbitOuterElement", StringComparison.Ordinal)
               && splashXaml.Contains("DarkOrbitInnerElement", StringComparison.Ordinal)
               && splashXaml.Contains("DarkScanBeamElement", StringComparison.Ordinal)
               && splashXaml.Contains("(UIElement.RenderTransform).(RotateTransform.Angle)", StringComparison.Ordinal)
               && !splashXaml.Contains("x:Name=\"DarkScanBeam\"", StringComparison.Ordinal)
               && splashCode.Contains("DarkAtmosphere.Visibility = Visibility.Visible", StringComparison.Ordinal),
            "o modo escuro deve ter splash futurista próprio e animar elementos visuais sem congelar Freezables");
        // The completion view must use the brand gradient resource, and the two green hex literals
        // are banned anywhere in its XAML.
        Assert(completionXaml.Contains("ProgressBrandGradient", StringComparison.Ordinal)
               && !completionXaml.Contains("#62F49D", StringComparison.Ordinal)
               && !completionXaml.Contains("#72F4A6", StringComparison.Ordinal),
            "a conclusão deve seguir o gradiente selecionado, sem verde genérico fixo");
        // The burst palette must be built from these exact FromRgb calls without the former green;
        // call text is compared, so the same colour written another way would fail.
        Assert(completionBurst.Contains("Color.FromRgb(36, 72, 216)", StringComparison.Ordinal)
               && completionBurst.Contains("Color.FromRgb(124, 58, 237)", StringComparison.Ordinal)
               && completionBurst.Contains("Color.FromRgb(236, 72, 153)", StringComparison.Ordinal)
               && !completionBurst.Contains("Color.FromRgb(98, 246, 161)", StringComparison.Ordinal),
            "a explosão final deve usar a paleta azul/roxo/rosa do produto");
        // The ring keeps the same three palette calls plus two more triples, which the message
        // counts as the palette's red alert.
        Assert(ring.Contains("Color.FromRgb(36, 72, 216)", StringComparison.Ordinal)
               && ring.Contains("Color.FromRgb(124, 58, 237)", StringComparison.Ordinal)
               && ring.Contains("Color.FromRgb(236, 72, 153)", StringComparison.Ordinal)
               && ring.Contains("Color.FromRgb(91, 76, 255)", StringComparison.Ordinal)
               && ring.Contains("Color.FromRgb(255, 57, 88)", StringComparison.Ordinal),
            "o anel do HUD deve manter a paleta oficial azul, roxo e rosa com alerta vermelho");
        // Nothing here awaits; the completed task only satisfies the shared signature.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the removed theme out of both the main window and the WinPE window, and keeps old
    /// stored values resolvable.
    /// </summary>
    private static Task EquipmentLightThemeContract(string root)
    {
        var mainWindowXaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var winPeXaml = File.ReadAllText(FindRepositoryFile("WinPeCreationWindow.xaml"));
        var mainViewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));

        // None of these labels or the removed command parameter may appear in either XAML file;
        // the short button caption is checked only in the WinPE window.
        Assert(!mainWindowXaml.Contains("Text=\"Liquid Glass\"", StringComparison.Ordinal)
               && !mainWindowXaml.Contains("Neon Benchmark", StringComparison.Ordinal)
               && !mainWindowXaml.Contains("CommandParameter=\"equipment-light\"", StringComparison.Ordinal)
               && !mainWindowXaml.Contains("Text=\"Equipment Light\"", StringComparison.Ordinal)
               && !winPeXaml.Contains("CommandParameter=\"equipment-light\"", StringComparison.Ordinal)
               && !winPeXaml.Contains("Content=\"Equip.\"", StringComparison.Ordinal),
            "Equipment Light deve ser removido do aplicativo e do WinPE");
        // Only proves that NormalizeTheme exists and that LightTheme is returned somewhere in the
        // view model; mapping an old value is not exercised.
        Assert(mainViewModel.Contains("private static string NormalizeTheme", StringComparison.Ordinal)
               && mainViewModel.Contains("return LightTheme;", StringComparison.Ordinal),
            "configurações antigas do Equipment devem migrar para o tema Claro");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Calls MainWindow's static sizing helpers directly, so their parameter order and tuple shapes
    /// are part of this contract.
    /// </summary>
    private static Task MaximizedBounds(string root)
    {
        // When the work area starts at the origin the result is that work area: 1920 by 1040 in,
        // the same rectangle out, and likewise 1536 by 816 below.
        AssertEqual((0, 0, 1_920, 1_040), MainWindow.CalculateMaximizedBounds(0, 0, 0, 0, 1_920, 1_040),
            "barra de tarefas inferior não foi reservada");
        AssertEqual((0, 0, 1_536, 816), MainWindow.CalculateMaximizedBounds(0, 0, 0, 0, 1_536, 816),
            "área útil em escala de notebook não foi preservada");
        // The expected x of 48 equals -1872 minus -1920 (third minus first argument) and the width
        // 1872 equals 0 minus -1872 (fifth minus third), so position is measured from the first
        // argument.
        AssertEqual((48, 0, 1_872, 1_080), MainWindow.CalculateMaximizedBounds(-1_920, 0, -1_872, 0, 0, 1_080),
            "barra de tarefas lateral em monitor secundário não foi reservada");
        // The dark shell width times 1.2839506172839505 must land within 0.01 of 1920, which puts
        // the expected width near 1495.4.
        Assert(Math.Abs(MainWindow.CalculateResponsiveShellWidth(1_920, 1_040, true) * 1.2839506172839505 - 1_920) < .01d,
            "modo escuro maximizado deve ocupar toda a largura sem faixa lateral");
        // Light mode must return exactly 1344 for the same work area.
        AssertEqual(1_344d, MainWindow.CalculateResponsiveShellWidth(1_920, 1_040, false),
            "modo claro deve preservar a superfície 16:9 atual");
        // Runs the same three expectations with the first argument false and true, so the results
        // must not depend on it.
        foreach (var winPeMode in new[] { false, true })
        {
            // 1209.6 is 1.4 times the fourth argument, 864.
            AssertEqual(1_209.6d,
                MainWindow.CalculateResponsiveShellHeight(winPeMode, false, 960, 864),
                "meia tela deve aumentar o espaço vertical sem esticar os controles");
            // With 1040 as fourth argument the result stops at 1344, which is 1.4 times the third
            // argument 960, instead of following the taller value.
            AssertEqual(1_344d,
                MainWindow.CalculateResponsiveShellHeight(winPeMode, false, 960, 1_040),
                "a superfície deve parar de crescer na proporção quadrada");
            // With the second argument true the height is pinned at 756 though the other inputs
            // match the previous case.
            AssertEqual(756d,
                MainWindow.CalculateResponsiveShellHeight(winPeMode, true, 960, 1_040),
                "o WinPE deve preservar a superfície de recuperação validada");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Combines a direct call to CalculateInitialWindowSize with text checks on the scaling Viewbox
    /// and the backdrop layers that fill space around it.
    /// </summary>
    private static Task InitialWindowSize(string root)
    {
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var code = File.ReadAllText(FindRepositoryFile("MainWindow.xaml.cs"));

        // A 1920 by 1040 work area must open at 1664 by 936, exactly 16:9 because 1664 × 9 and 936
        // × 16 both equal 14976.
        var normal = MainWindow.CalculateInitialWindowSize(1_920, 1_040);
        AssertEqual((1_664d, 936d), (normal.width, normal.height),
            "a janela normal em Full HD deve reproduzir o tamanho da referência");

        // For 1366 by 728 the limits are 1342 and 704, each 24 below the work area, so any fit
        // keeping that margin passes.
        var constrained = MainWindow.CalculateInitialWindowSize(1_366, 728);
        Assert(constrained.width <= 1_342 && constrained.height <= 704,
            "a janela deve continuar cabendo na área útil de telas menores");
        // The constrained size must stay 16:9 within 0.001, ruling out clamping only one
        // dimension.
        Assert(Math.Abs(constrained.width / constrained.height - 16d / 9d) < .001,
            "o encaixe em telas menores deve preservar a proporção 16:9");

        // Scaling must assign Uniform, and the Fill assignment is forbidden anywhere in the
        // code-behind.
        Assert(code.Contains("RootScaleBox.Stretch = Stretch.Uniform;", StringComparison.Ordinal)
               && !code.Contains("RootScaleBox.Stretch = Stretch.Fill;", StringComparison.Ordinal),
            "a janela maximizada deve preservar proporções e nunca esticar o shell");
        // Backdrop sizing must add the horizontal remainder to the scaled sidebar width, matched
        // as that exact expression.
        Assert(xaml.Contains("x:Name=\"RootViewport\"", StringComparison.Ordinal)
               && xaml.Contains("x:Name=\"OuterSidebarBackdrop\"", StringComparison.Ordinal)
               && code.Contains("horizontalRemainder + scaledSidebarWidth", StringComparison.Ordinal),
            "o fundo responsivo deve ocupar as sobras laterais sem criar faixas brancas");
        // The progress backdrop binds to the overlay visibility with a Collapsed fallback, so it
        // stays hidden when the binding path cannot resolve.
        Assert(xaml.Contains("x:Name=\"ProgressViewportBackdrop\"", StringComparison.Ordinal)
               && xaml.Contains("Visibility=\"{Binding OperationProcess.OverlayVisibility, FallbackValue=Collapsed}\"", StringComparison.Ordinal),
            "o fundo do progresso deve cobrir também as sobras externas do Viewbox");
        Assert(xaml.Contains("x:Name=\"ModalViewportBackdrops\"", StringComparison.Ordinal),
            "os modais devem ter uma camada externa comum para cobrir as sobras do Viewbox");
        // Each modal listed needs its own named outer backdrop; a modal not in this list is not
        // checked.
        foreach (var backdrop in new[]
        {
            "UpdateProgressViewportBackdrop", "LicenseGateViewportBackdrop", "LicenseExpiredViewportBackdrop",
            "WelcomeTrialViewportBackdrop", "AccountViewportBackdrop", "RestoreOptionsViewportBackdrop",
            "HistoryDeleteViewportBackdrop", "CancelViewportBackdrop", "CompletionViewportBackdrop",
            "RestoreConfirmationViewportBackdrop", "CloneConfirmationViewportBackdrop", "ThemePickerViewportBackdrop",
            "ProtectedDiskPickerViewportBackdrop", "FilePickerViewportBackdrop", "DiskPickerViewportBackdrop"
        })
        {
            Assert(xaml.Contains($"x:Name=\"{backdrop}\"", StringComparison.Ordinal),
                $"o fundo externo do modal {backdrop} deve existir");
        }
        // An unclipped root plus the classic overlay's -64 horizontal margin let the progress
        // effect extend past the shell into the side margins.
        Assert(xaml.Contains("ClipToBounds=\"False\"", StringComparison.Ordinal)
               && xaml.Contains("x:Name=\"RootShell\"", StringComparison.Ordinal)
               && File.ReadAllText(FindRepositoryFile(Path.Combine("Views", "CloneProcessOverlayClassic.xaml")))
                   .Contains("Margin=\"-64,0\"", StringComparison.Ordinal),
            "o efeito do progresso deve atravessar as sobras laterais sem parecer cortado");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Counts heading and subtitle markup across inline and style-based forms so either spelling
    /// keeps the total right.
    /// </summary>
    private static Task PageTypographyAndLogo(string root)
    {
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        // Line endings are normalized to LF so the multi-line fragment checked below matches
        // whether the file uses CRLF or LF.
        var normalized = xaml.Replace("\r\n", "\n", StringComparison.Ordinal);
        // A heading counts if it uses the inline 33-point bold attributes with a static or dynamic
        // Text brush, or the shared heading style; the three counts are added.
        var headings = CountOccurrences(xaml, "FontSize=\"33\" FontWeight=\"Bold\" Foreground=\"{StaticResource Text}\"")
                       + CountOccurrences(xaml, "FontSize=\"33\" FontWeight=\"Bold\" Foreground=\"{DynamicResource Text}\"")
                       + CountOccurrences(xaml, "Style=\"{StaticResource PageHeadingTextStyle}\"");
        // Exactly six: adding or removing a page heading, or writing one with attributes in
        // another order, changes the count and fails.
        AssertEqual(6, headings, "todos os seis títulos de página devem usar a tipografia reduzida");
        // The heading style key and a 25-point FontSize setter are matched independently.
        Assert(xaml.Contains("x:Key=\"PageHeadingTextStyle\"", StringComparison.Ordinal)
               && xaml.Contains("<Setter Property=\"FontSize\" Value=\"25\" />", StringComparison.Ordinal),
            "o modo escuro deve reduzir os títulos compartilhados para a proporção do Histórico");
        // The logo checks likewise only prove that a 166 width setter and a centred alignment
        // setter exist somewhere in the file.
        Assert(xaml.Contains("x:Name=\"LogoImage\"", StringComparison.Ordinal)
               && xaml.Contains("<Setter Property=\"Width\" Value=\"166\" />", StringComparison.Ordinal)
               && xaml.Contains("<Setter Property=\"HorizontalAlignment\" Value=\"Center\" />", StringComparison.Ordinal),
            "o logotipo lateral deve ficar menor no Liquid e recentralizado no modo claro");
        // Subtitles follow the same pattern: inline margin, 16-point size and Muted brush in
        // either resource form, or the shared style, totalling six.
        var subtitles = CountOccurrences(xaml, "Margin=\"0,2,0,0\" FontSize=\"16\" Foreground=\"{StaticResource Muted}\"")
                        + CountOccurrences(xaml, "Margin=\"0,2,0,0\" FontSize=\"16\" Foreground=\"{DynamicResource Muted}\"")
                        + CountOccurrences(xaml, "Style=\"{StaticResource PageSubtitleTextStyle}\"");
        AssertEqual(6, subtitles, "subtítulos em uma linha devem ficar próximos aos títulos");
        // The restore subtitle is found by the end of its text, a newline and a fixed run of
        // spaces, so re-indenting that element breaks the check; the tools subtitle must keep its
        // right margin of 18.
        Assert(normalized.Contains("segurança.\"\n                                       Margin=\"0,2,0,0\"", StringComparison.Ordinal)
               && xaml.Contains("Text=\"{Binding ToolsSubtitle}\" Margin=\"0,2,18,0\" Style=\"{StaticResource PageSubtitleTextStyle}\"", StringComparison.Ordinal),
            "subtítulos de restauração e ferramentas também devem usar o espaçamento reduzido");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks removed settings labels, agreement among assembly, project and manifest versions, and
    /// the profile-based data path logic.
    /// </summary>
    private static Task SimplifiedSettingsAndApplicationVersion(string root)
    {
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var project = File.ReadAllText(FindRepositoryFile("Lorvimex.CloneMaster.11.csproj"));
        var manifest = File.ReadAllText(FindRepositoryFile("app.manifest"));
        var paths = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "AppPaths.cs")));
        // Each removed label must be absent from the whole main window XAML, not only the settings
        // page.
        foreach (var removedText in new[]
        {
            "Verificação automática", "Último backup", "Disco monitorado", "Sistema protegido",
            "Disco preferencial", "Restaurar padrão"
        })
        {
            Assert(!xaml.Contains(removedText, StringComparison.Ordinal),
                $"configurações não deve mais exibir '{removedText}'");
        }
        Assert(xaml.Contains("Text=\"{Binding ApplicationVersion}\"", StringComparison.Ordinal),
            "o resumo do sistema deve obter a versão do assembly");
        // Compares the first three parts of the compiled assembly version; a null version becomes
        // an empty string and fails.
        AssertEqual("13.120.0", typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "",
            "a versão compilada do aplicativo deve acompanhar a versão técnica atual");
        // Version, FileVersion and the shorter InformationalVersion must move together with the
        // assembly check above and the manifest below; bumping one alone fails.
        Assert(
            project.Contains("<Version>13.120.0</Version>", StringComparison.Ordinal)
            && project.Contains("<FileVersion>13.120.0.0</FileVersion>", StringComparison.Ordinal)
            && project.Contains("<InformationalVersion>13.12</InformationalVersion>", StringComparison.Ordinal),
            "os metadados de versão do projeto devem permanecer sincronizados");
        Assert(manifest.Contains("assemblyIdentity version=\"13.120.0.0\"", StringComparison.Ordinal),
            "o manifesto do Windows deve usar a mesma versão da aplicação");
        // AppPaths must read the real user profile folder and contain the canonical-root resolver,
        // the migration routine and the fingerprint file name, matched by name only.
        Assert(paths.Contains("Environment.SpecialFolder.UserProfile", StringComparison.Ordinal)
               && paths.Contains("ResolveCanonicalAppDataRoot", StringComparison.Ordinal)
               && paths.Contains("MigrateRedirectedUserData", StringComparison.Ordinal)
               && paths.Contains("device_fingerprint.txt", StringComparison.Ordinal),
            "identidade da máquina deve usar o perfil real do Windows e migrar dados redirecionados sem duplicar ativações");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Exercises ApplicationSettingsStore and HistoryStore against a throwaway folder, then checks
    /// settings-related UI and view model text.
    /// </summary>
    private static Task SettingsPersistAndSummarizeImages(string root)
    {
        // A fresh GUID per run gives an empty data root, so the first Load sees no files and
        // nothing from earlier runs leaks in.
        var appDataRoot = Path.Combine(root, $"settings-{Guid.NewGuid():N}");
        var paths = new AppPaths(appDataRoot);
        var settingsStore = new ApplicationSettingsStore(paths);

        // With no settings file present, Load must return defaults.
        var defaults = settingsStore.Load();
        // In the isolated root the default destination is the AppPaths backup folder, while
        // resolving for a Windows folder on drive D must give a folder at the root of D.
        Assert(defaults.AutomaticUpdates
               && defaults.AutoSelectRestoreTargets
               && defaults.BackupDestinationPath == paths.BackupDirectory
               && AppPaths.ResolveDefaultBackupDirectory(@"D:\Windows", paths.BackupDirectory) == @"D:\Imagens Lorvimex",
            "uma instalação nova deve ativar as duas opções e usar a raiz do volume do Windows; o laboratório fica isolado");

        // Created before the settings are written so the stored destination points at a real
        // directory.
        var backupDirectory = Path.Combine(appDataRoot, "custom-backups");
        Directory.CreateDirectory(backupDirectory);
        // Writes the legacy settings file as raw JSON with path backslashes doubled for escaping;
        // VerifyBackupAfterCompletion is a string rather than a boolean, so Load must accept that
        // shape.
        File.WriteAllText(paths.LegacySettingsFile, $$"""
            {
              "BackupDestinationPath": "{{backupDirectory.Replace(@"\", @"\\", StringComparison.Ordinal)}}",
              "StartWithWindows": true,
              "AutomaticUpdates": false,
              "EncryptBackups": false,
              "ConfirmBeforeRestore": false,
              "AutoSelectRestoreTargets": false,
              "ProtectedDiskIdentities": [ "SERIAL:SAFE123|SIZE:1024" ],
              "VerifyBackupAfterCompletion": "False"
            }
            """);
        // Every switch must come from the legacy file, and the protected identity is looked up
        // case-insensitively.
        var loaded = settingsStore.Load();
        Assert(loaded.BackupDestinationPath == backupDirectory
               && loaded.StartWithWindows
               && !loaded.AutomaticUpdates
               && !loaded.EncryptBackups
               && !loaded.ConfirmBeforeRestore
               && !loaded.AutoSelectRestoreTargets
               && loaded.ProtectedDiskIdentities.Contains("SERIAL:SAFE123|SIZE:1024", StringComparer.OrdinalIgnoreCase),
            "todos os switches devem ser persistidos imediatamente no settings.json");
        // After that load the current settings file must exist at a path other than the legacy
        // one, showing Load wrote a migrated copy.
        Assert(File.Exists(paths.SettingsFile) && !paths.SettingsFile.Equals(paths.LegacySettingsFile, StringComparison.OrdinalIgnoreCase),
            "preferências antigas devem migrar para o perfil persistente do usuário");

        // Only the destination changes before saving; the switches set false earlier must survive
        // the round trip.
        loaded.BackupDestinationPath = Path.Combine(appDataRoot, "novo-destino");
        settingsStore.Save(loaded);
        // The raw JSON is read so key names can be checked on disk: VerifyBackupAfterCompletion
        // must still be written though no model assertion reads it.
        var json = File.ReadAllText(paths.SettingsFile);
        var reloaded = settingsStore.Load();
        Assert(reloaded.BackupDestinationPath == loaded.BackupDestinationPath
               && !reloaded.AutomaticUpdates
               && !reloaded.AutoSelectRestoreTargets
               && json.Contains("VerifyBackupAfterCompletion", StringComparison.Ordinal)
               && json.Contains("AutoSelectRestoreTargets", StringComparison.Ordinal)
               && json.Contains("ProtectedDiskIdentities", StringComparison.Ordinal),
            "a pasta escolhida deve sobreviver ao reinício sem apagar opções do formato antigo");

        // Image files of 5, 7 and 11 bytes: two in the backup folder and one in the data root
        // outside it, plus a text file that must not count.
        var nestedImage = Path.Combine(backupDirectory, "primeira.brdx");
        var secondImage = Path.Combine(backupDirectory, "segunda.brudimg");
        var outsideImage = Path.Combine(appDataRoot, "externa.lorvimex");
        File.WriteAllBytes(nestedImage, new byte[5]);
        File.WriteAllBytes(secondImage, new byte[7]);
        File.WriteAllBytes(outsideImage, new byte[11]);
        File.WriteAllText(Path.Combine(backupDirectory, "ignorar.txt"), "não é imagem");

        // History records the in-folder image and the outside image, so the outside file is
        // reachable only through history and the first image both ways.
        var store = new HistoryStore(paths);
        store.Save(
        [
            new HistoryItem { ArchivePath = nestedImage },
            new HistoryItem { ArchivePath = outsideImage }
        ]);
        // The same folder is passed twice so duplicate paths must collapse.
        var summary = store.GetImageStorageSummary([backupDirectory, backupDirectory]);
        // Expected 3 images and 23 bytes (5 + 7 + 11): the folder scan and history overlap on the
        // first image, duplicates count once, and the text file is excluded.
        Assert(summary.ImageCount == 3 && summary.TotalBytes == 23L,
            "o resumo deve contar arquivos reais, somar bytes e eliminar caminhos duplicados");

        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var manifest = File.ReadAllText(FindRepositoryFile("app.manifest"));
        // The settings page must have no save button and must bind visible switches two-way so
        // changes persist at once; the encryption switch and its label must be absent.
        Assert(!xaml.Contains("Salvar alterações", StringComparison.Ordinal)
               && xaml.Contains("IsChecked=\"{Binding StartWithWindows, Mode=TwoWay}\"", StringComparison.Ordinal)
               && xaml.Contains("IsChecked=\"{Binding AutomaticUpdates, Mode=TwoWay}\"", StringComparison.Ordinal)
               && xaml.Contains("IsChecked=\"{Binding ConfirmBeforeRestore, Mode=TwoWay}\"", StringComparison.Ordinal)
               && !xaml.Contains("Criptografia dos backups", StringComparison.Ordinal)
               && !xaml.Contains("IsChecked=\"{Binding EncryptBackups, Mode=TwoWay}\"", StringComparison.Ordinal),
            "os switches visíveis devem usar bindings bidirecionais; opções sem motor real não devem aparecer como botões");

        // Proteção de disco deve ser acessível pelo switch de restore e exibir
        // a lista real de discos, reutilizando o mesmo estado persistido.
        var mainViewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        // Restore auto-selection is also forced when running in Windows PE, matched as that exact
        // OR expression.
        Assert(xaml.Contains("IsChecked=\"{Binding AutoSelectRestoreTargets, Mode=TwoWay}\"", StringComparison.Ordinal)
               && xaml.Contains("Command=\"{Binding OpenProtectedDiskPickerCommand}\"", StringComparison.Ordinal)
               && xaml.Contains("Visibility=\"{Binding ProtectedDiskPickerVisibility}\"", StringComparison.Ordinal)
               && xaml.Contains("ItemsSource=\"{Binding ProtectedDiskOptions}\"", StringComparison.Ordinal)
               && mainViewModel.Contains("ProtectedDiskIdentities", StringComparison.Ordinal)
               && mainViewModel.Contains("AutoSelectRestoreTargets", StringComparison.Ordinal)
               && mainViewModel.Contains("AutoSelectRestoreTargets || WinPeCreationService.IsRunningInWindowsPe()",
                   StringComparison.Ordinal),
            "configurações deve expor auto-seleção de restore e modal de proteção de discos persistido");

        // Theme cards must send SelectThemeCommand with the light and dark-liquid parameters and
        // no picker command; the view model must normalize, apply, set CurrentTheme and store it
        // in settings.
        Assert(xaml.Contains("Command=\"{Binding SelectThemeCommand}\"", StringComparison.Ordinal) && xaml.Contains("CommandParameter=\"light\"", StringComparison.Ordinal) && xaml.Contains("CommandParameter=\"dark-liquid\"", StringComparison.Ordinal) && !xaml.Contains("Command=\"{Binding OpenThemePickerCommand}\"", StringComparison.Ordinal)
               && mainViewModel.Contains("PendingTheme = NormalizeTheme(theme?.ToString());", StringComparison.Ordinal)
               && mainViewModel.Contains("ApplyPendingTheme();", StringComparison.Ordinal)
               && mainViewModel.Contains("CurrentTheme = PendingTheme", StringComparison.Ordinal)
               && mainViewModel.Contains("_settings.AppTheme = CurrentTheme", StringComparison.Ordinal),
            "cards de tema devem aplicar imediatamente o visual escolhido e persistir em configurações");
        // The dialog result flows into BackupDestinationPath, then settings, then a summary
        // refresh; only the presence of each fragment is checked, not their order.
        Assert(mainViewModel.Contains("BackupDestinationPath = dialog.SelectedPath", StringComparison.Ordinal)
               && mainViewModel.Contains("RefreshSystemSummary();", StringComparison.Ordinal)
               && mainViewModel.Contains("_settings.BackupDestinationPath = BackupDestinationPath", StringComparison.Ordinal),
            "destino padrão deve atualizar a pasta, salvar e recalcular resumo");
        // ConfirmBeforeRestore opens the confirmation modal, and only the confirm command starts
        // StartDiskRestoreAsync.
        Assert(mainViewModel.Contains("if (ConfirmBeforeRestore)", StringComparison.Ordinal)
               && mainViewModel.Contains("IsRestoreConfirmationOpen = true", StringComparison.Ordinal)
               && mainViewModel.Contains("ConfirmRestoreCommand = new RelayCommand(async _ => await StartDiskRestoreAsync()", StringComparison.Ordinal),
            "confirmar antes de restaurar deve controlar o modal antes da restauração real");
        // Only the Take(MaximumDeployTargets) call is matched; the limit of four named in the
        // message is not checked here.
        Assert(mainViewModel.Contains("SetUserProtectedDisk", StringComparison.Ordinal)
               && mainViewModel.Contains("RebuildWritableTargetDisks();", StringComparison.Ordinal)
               && mainViewModel.Contains("RefreshDeployTargets();", StringComparison.Ordinal)
               && mainViewModel.Contains("Take(MaximumDeployTargets)", StringComparison.Ordinal),
            "proteção de discos e seleção automática devem afetar destinos imediatamente e respeitar limite de quatro");
        // The system summary must bind the stored image count, total size and administrator status
        // labels.
        Assert(xaml.Contains("Text=\"{Binding StoredImageCountLabel}\"", StringComparison.Ordinal)
               && xaml.Contains("Text=\"{Binding StoredImageTotalSizeLabel}\"", StringComparison.Ordinal)
               && xaml.Contains("Text=\"{Binding AdministratorStatus}\"", StringComparison.Ordinal),
            "o resumo deve mostrar contagem, tamanho das imagens e elevação");
        // Elevation must come from the manifest's requireAdministrator level.
        Assert(manifest.Contains("requestedExecutionLevel level=\"requireAdministrator\"", StringComparison.Ordinal),
            "o executável deve sempre solicitar elevação pelo manifesto");
        // The gate field must start false and the checking flag true, matched as exact
        // declarations including the initializer.
        Assert(mainViewModel.Contains("private bool _isLicenseGateOpen;", StringComparison.Ordinal)
               && mainViewModel.Contains("private bool _isLicenseChecking = true;", StringComparison.Ordinal),
            "a verificação silenciosa da sessão não deve exibir o modal de login ao iniciar");
        return Task.CompletedTask;
    }
}
