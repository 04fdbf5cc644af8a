using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using GallaRia.Services;

namespace GallaRia;

public partial class App : Application
{
    private const string AppMutexName = "GallaRiaPlusMutex";
    private static Mutex? _singleInstanceMutex;

    public App()
    {
        // Antes de qualquer InitializeComponent, para que custom Hyperlink/Button (subclasses)
        // também adotem a cultura ativa no Loaded sem depender de aplicação manual em cada tela.
        LocalizationService.RegisterWpfHooks();
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
        DpiAwareness.TryEnablePerMonitorV2();
        DispatcherUnhandledException += (_, e) =>
        {
            var codigo = SupportErrorCodes.Format("APP-UI-001", e.Exception.Message);
            Log($"{codigo}{Environment.NewLine}{e.Exception}");
            e.Handled = true;
            MessageBox.Show(
                GallaRia.Services.LocalizationService.Translate("O Lorvimex - CloneMaster+ 13.12 encontrou um erro de interface e continuou aberto:\n\n" + codigo),
                "Lorvimex - CloneMaster+ 13.12",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception) Log(exception.ToString());
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log(e.Exception.ToString());
            e.SetObserved();
        };
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Padrão de quality gate/teste visual: a aplicação carrega e sai cedo somente
        // quando o AppDomain foi criado com Lorvimex.VisualProbe=true. Execuções normais,
        // inclusive de uma suíte de testes que passe outros argumentos, não são afetadas.
        if (AppContext.TryGetSwitch("Lorvimex.VisualProbe", out var visualProbe) && visualProbe)
            return;

        SplashWindow? splash = null;
        try
        {
            var paths = new AppPaths();
            var settings = new ApplicationSettingsStore(paths).Load();
            // No Ambiente de Pré-Instalação, o manifesto gerado junto com a mídia é a fonte
            // autoritativa do idioma; sem ele, mantém o settings.json.
            var idiomaInicial = WinPeCreationService.IsRunningInWindowsPe()
                ? WinPeManifestService.LoadRuntimeManifest()?.AppLanguage ?? settings.Language
                : settings.Language;
            GallaRia.Services.LocalizationService.Initialize(idiomaInicial);
            Log($"Idioma inicial: salvo={settings.Language}; ativo={GallaRia.Services.LocalizationService.CurrentLanguage}; arquivo={paths.SettingsFile}.");

            _singleInstanceMutex = new Mutex(true, AppMutexName, out bool ownsApplication);
            if (!ownsApplication)
            {
                MessageBox.Show(
                    GallaRia.Services.LocalizationService.Translate("O Lorvimex CloneMaster+ já está aberto. Feche a instância atual antes de abrir novamente ou atualizar o programa."),
                    "Lorvimex CloneMaster+",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Comandos de linha de comando rodam sem abrir a MainWindow.
            if (BlockImageCli.IsCommand(e.Args))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var codigoCli = await BlockImageCli.RunAsync(e.Args);
                Shutdown(codigoCli);
                return;
            }

            Log("Iniciando aplicação.");
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            splash = new SplashWindow(LoadSplashTheme());
            splash.Show();
            LocalizationService.ApplyAfterLayout(splash);
            splash.Activate();

            // Exibe o splash por no mínimo 1800 ms.
            await Task.Delay(1800);

            var mainWindow = new MainWindow();

            // Arquivos .brdx/.brudimg/.lorvimex passados como argumento abrem automaticamente a aba de
            // Restaurar com o arquivo já selecionado. O arquivo é checado antes de exibir a janela
            // para que o usuário já caia na aba certa.
            var arquivoInicial = FindStartupArchivePath(e.Args);
            if (arquivoInicial is not null)
                mainWindow.TryOpenRestoreArchive(arquivoInicial);

            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
            LocalizationService.ApplyAfterLayout(mainWindow);
            mainWindow.Activate();

            splash.Close();
            Log("Janela principal exibida.");
        }
        catch (Exception ex)
        {
            var codigo = SupportErrorCodes.Format("APP-START-001", ex.Message);
            Log($"{codigo}{Environment.NewLine}{ex}");
            splash?.Close();
            MessageBox.Show(
                $"{codigo}{Environment.NewLine}{Environment.NewLine}{ex}",
                GallaRia.Services.LocalizationService.Translate("Lorvimex - CloneMaster+ 13.12 - erro ao abrir"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
        catch
        {
            // O mutex pode já ter sido liberado durante um fechamento forçado.
        }

        base.OnExit(e);
    }

    internal static void Log(string message)
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "LorvimexData");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "startup.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static string LoadSplashTheme()
    {
        if (WinPeCreationService.IsRunningInWindowsPe())
            return WinPeManifestService.NormalizeTheme(WinPeManifestService.LoadRuntimeManifest()?.AppTheme);

        try
        {
            var settings = new ApplicationSettingsStore(new AppPaths()).Load();
            return string.Equals(settings.AppTheme, "dark-liquid", StringComparison.OrdinalIgnoreCase)
                ? "dark-liquid"
                : "light";
        }
        catch
        {
            return "light";
        }
    }

    private static string? FindStartupArchivePath(IEnumerable<string> args)
    {
        // Varre a linha de argumentos e devolve o primeiro .brdx/.brudimg/.lorvimex que realmente existe
        // em disco. Argumentos não relacionados ou arquivos inexistentes são ignorados.
        foreach (var argument in args)
        {
            try
            {
                var path = Path.GetFullPath(argument);
                var extension = Path.GetExtension(path);
                if (File.Exists(path) && (
                    extension.Equals(".brdx", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".brudimg", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".lorvimex", StringComparison.OrdinalIgnoreCase)))
                {
                    return path;
                }
            }
            catch
            {
                // Um caminho malformado (símbolos proibidos etc.) é simplesmente ignorado.
            }
        }

        return null;
    }
}

static class DpiAwareness
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

    public static void TryEnablePerMonitorV2()
    {
        try { SetProcessDpiAwarenessContext(PerMonitorAwareV2); }
        catch { /* plataforma sem a API */ }
    }
}
