/*
 * Guards the product's source tree by reading window XAML, code-behind, view models, services, web
 * pages, PHP endpoints, SQL migrations, scripts and styles as plain text, then asserting that
 * exact snippets are present or absent. Each private static method reads its files through the
 * path returned by FindRepositoryFile and File.ReadAllText. It then hands a combined condition and
 * a Portuguese message to Assert. Only the notification check builds real view model objects.
 * Everything else is ordinal substring matching, so spelling, whitespace and attribute order in
 * the checked files must match character for character.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Checks the disk health window, the benchmark window, the disk performance service and the
    /// main view model together. The main window button must open a separate health window, and
    /// that window must open the benchmark window. The service text must hold the duration,
    /// temporary file handling and disk preparation commands. Every check is a substring test, so
    /// renaming a binding, command or label in any of these files makes it fail.
    /// </summary>
    private static Task SmartToolCrystalDiskLayoutContract(string tempRoot)
    {
        // All nine sources are read before any assertion, so a file that cannot be found surfaces
        // as a File.ReadAllText exception rather than as an assertion message.
        string mainXaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        string mainCode = File.ReadAllText(FindRepositoryFile("MainWindow.xaml.cs"));
        string smartXaml = File.ReadAllText(FindRepositoryFile("SmartDiskWindow.xaml"));
        string smartCode = File.ReadAllText(FindRepositoryFile("SmartDiskWindow.xaml.cs"));
        string benchXaml = File.ReadAllText(FindRepositoryFile("DiskBenchmarkWindow.xaml"));
        string benchCode = File.ReadAllText(FindRepositoryFile("DiskBenchmarkWindow.xaml.cs"));
        // Files in subfolders are requested by a relative path that includes the folder name,
        // built with Path.Combine.
        string diskService = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "DiskPerformanceTestService.cs")));
        string viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        string smartRowModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "SmartAttributeRowViewModel.cs")));

        // The first snippet fixes attribute order: the accessible name must be followed by exactly
        // one space and then the Command binding. Reordering or reformatting those XAML attributes
        // breaks the match even when behavior is unchanged.
        Assert(mainXaml.Contains("AutomationProperties.Name=\"SMART do HD\" Command=\"{Binding OpenSmartToolCommand}\"", StringComparison.Ordinal)
            && mainCode.Contains("new SmartDiskWindow", StringComparison.Ordinal)
            && mainCode.Contains("SmartToolRequested", StringComparison.Ordinal),
            "botão SMART deve abrir uma janela dedicada, sem embutir o painel na página Ferramentas");
        // The column headers are matched in English. The bindings must name SmartAttributeRows and
        // a two-way SelectedSmartDisk, which ties this window's XAML to the view model members
        // checked further down.
        Assert(smartXaml.Contains("Health Status", StringComparison.Ordinal)
            && smartXaml.Contains("Temperature", StringComparison.Ordinal)
            && smartXaml.Contains("Attribute Name", StringComparison.Ordinal)
            && smartXaml.Contains("Raw Values", StringComparison.Ordinal)
            && smartXaml.Contains("ItemsSource=\"{Binding SmartAttributeRows}\"", StringComparison.Ordinal)
            && smartXaml.Contains("SelectedItem=\"{Binding SelectedSmartDisk, Mode=TwoWay}\"", StringComparison.Ordinal),
            "janela SMART deve ter seleção de disco, blocos de saúde/temperatura e tabela estilo CrystalDisk");
        // The benchmark layout is pinned by its header texts and named progress bars. The
        // case-insensitive negative check means no spelling of "2 min" may appear in the window,
        // even though the service below must carry a two-minute minimum.
        Assert(smartCode.Contains("new DiskBenchmarkWindow", StringComparison.Ordinal)
            && benchXaml.Contains("Benchmark de Disco - Lorvimex CloneMaster+", StringComparison.Ordinal)
            && benchXaml.Contains("Text=\"Seq\"", StringComparison.Ordinal)
            && benchXaml.Contains("Text=\"4K\"", StringComparison.Ordinal)
            && benchXaml.Contains("Text=\"4K-64Thrd\"", StringComparison.Ordinal)
            && benchXaml.Contains("Text=\"Acc.time\"", StringComparison.Ordinal)
            && benchXaml.Contains("Text=\"Score\"", StringComparison.Ordinal)
            && benchXaml.Contains("x:Name=\"SeqReadProgress\"", StringComparison.Ordinal)
            && benchXaml.Contains("x:Name=\"Random64WriteProgress\"", StringComparison.Ordinal)
            && benchXaml.Contains("x:Name=\"AccessWriteProgress\"", StringComparison.Ordinal)
            && benchXaml.Contains("TAMANHO DO TESTE", StringComparison.Ordinal)
            && benchXaml.Contains("Content=\"INICIAR TESTE\"", StringComparison.Ordinal)
            && !benchXaml.Contains("2 min", StringComparison.OrdinalIgnoreCase),
            "teste de velocidade deve abrir benchmark LORVIMEX separado com métricas no esquema solicitado");
        // The service source must contain the literal two-minute MinimumDuration, the temporary
        // file prefix, a File.Delete(path) call and the seq-write metric. It must also contain the
        // PowerShell Storage cmdlets that bring a disk online, create one maximum-size partition
        // and format it as NTFS. The IsBoot/IsSystem condition must be present, and PhysicalDrive
        // must not appear in any letter case.
        Assert(diskService.Contains("MinimumDuration = TimeSpan.FromMinutes(2)", StringComparison.Ordinal)
            && diskService.Contains(".lorvimex-disk-benchmark-", StringComparison.Ordinal)
            && diskService.Contains("File.Delete(path)", StringComparison.Ordinal)
            && diskService.Contains("metric: \"seq-write\"", StringComparison.Ordinal)
            && diskService.Contains("MetricPercent", StringComparison.Ordinal)
            && diskService.Contains(
                "Set-Disk -Number $disk.Number -IsOffline $false",
                StringComparison.Ordinal)
            && diskService.Contains(
                "New-Partition -DiskNumber $disk.Number -UseMaximumSize",
                StringComparison.Ordinal)
            && diskService.Contains(
                "Format-Volume -Partition $partition -FileSystem NTFS",
                StringComparison.Ordinal)
            && diskService.Contains("$disk.IsBoot -or $disk.IsSystem", StringComparison.Ordinal)
            && benchCode.Contains("totalmente sem partições", StringComparison.Ordinal)
            && !diskService.Contains("PhysicalDrive", StringComparison.OrdinalIgnoreCase),
            "benchmark deve preparar com segurança disco offline/vazio e medir por arquivo temporário durante ao menos dois minutos");
        // The title bar commands and the two appearance parameters, light and dark-liquid, are
        // only checked for presence somewhere in MainWindow.xaml, not for which element carries
        // them.
        Assert(mainXaml.Contains("Command=\"{Binding ToggleNotificationPanelCommand}\"", StringComparison.Ordinal)
            && mainXaml.Contains("Command=\"{Binding OpenAccountPanelCommand}\"", StringComparison.Ordinal)
            && mainXaml.Contains("CommandParameter=\"light\"", StringComparison.Ordinal)
            && mainXaml.Contains("CommandParameter=\"dark-liquid\"", StringComparison.Ordinal),
            "notificações, conta do usuário e cards diretos de aparência devem permanecer acessíveis");
        // Positions, not just presence, are compared here. The event search and the refresh search
        // both start at the method signature, so each finds its first occurrence after it.
        int openSmart = viewModel.IndexOf("private async Task OpenSmartToolAsync()", StringComparison.Ordinal);
        int openWindow = viewModel.IndexOf("SmartToolRequested?.Invoke", Math.Max(0, openSmart), StringComparison.Ordinal);
        int refresh = viewModel.IndexOf("await RefreshDisksAsync(", Math.Max(0, openSmart), StringComparison.Ordinal);
        // Requires signature < event invocation < refresh call, plus a forceHardwareScan: true
        // anywhere after the refresh position. Example: signature at 1000, event at 1200 and
        // refresh at 1500 passes. Refresh found at 1100 fails, because the window would open after
        // the scan. If the refresh text is absent, refresh is -1 and openWindow < refresh is
        // false.
        Assert(viewModel.Contains("OpenSmartToolCommand", StringComparison.Ordinal)
            && openSmart >= 0 && openWindow > openSmart && openWindow < refresh
            && refresh > openSmart && viewModel.IndexOf(
                "forceHardwareScan: true", refresh, StringComparison.Ordinal) > refresh
            && viewModel.Contains("SmartToolRequested", StringComparison.Ordinal)
            && viewModel.Contains("SelectedSmartDisk", StringComparison.Ordinal)
            && viewModel.Contains("RefreshSmartToolRows", StringComparison.Ordinal)
            && viewModel.Contains("SmartHealthDisplayLabel", StringComparison.Ordinal)
            && viewModel.Contains("SmartTemperatureDisplay", StringComparison.Ordinal)
            && viewModel.Contains("Reallocated Sectors Count", StringComparison.Ordinal)
            && viewModel.Contains("Current Pending Sector Count", StringComparison.Ordinal),
            "ViewModel deve abrir o SMART no primeiro clique e atualizar os dados reais em seguida");
        // Only the two class names are matched, so both row view models may sit in this one source
        // file in any order.
        Assert(smartRowModel.Contains("SmartAttributeRowViewModel", StringComparison.Ordinal)
            && smartRowModel.Contains("SmartInfoRowViewModel", StringComparison.Ordinal),
            "linhas da tabela SMART devem ter ViewModels próprios");

        // Nothing here awaits. Returning the completed Task keeps the same Task-returning shape as
        // the other checks without an async state machine.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pins the title bar bell, the notification panel and the update notification flow. It
    /// combines XAML text checks with a direct run of AppNotificationItemViewModel that confirms
    /// which action buttons each kind of notification shows.
    /// </summary>
    private static Task AppNotificationVisualContract(string tempRoot)
    {
        string xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        string viewModel = File.ReadAllText(FindRepositoryFile(
            Path.Combine("ViewModels", "MainViewModel.cs")));
        string updateService = File.ReadAllText(FindRepositoryFile(
            Path.Combine("Services", "AutoUpdateService.cs")));

        // The stroke colour, width 54, the dot margin and the dot background are matched as exact
        // literals, so changing any of them in the style means changing this test too. The halo
        // element must be absent. The hit-area grid must carry a Transparent background, which in
        // WPF makes the whole grid receive clicks, whereas a null background would not.
        Assert(xaml.Contains("x:Key=\"TitleBarNotificationButtonStyle\"", StringComparison.Ordinal)
            && xaml.Contains("x:Name=\"NotificationBellPath\"", StringComparison.Ordinal)
            && xaml.Contains("<Setter TargetName=\"NotificationBellPath\" Property=\"Stroke\" Value=\"#7B8495\" />",
                StringComparison.Ordinal)
            && !xaml.Contains("x:Name=\"NotificationHoverHalo\"", StringComparison.Ordinal)
            && xaml.Contains("<Grid x:Name=\"NotificationButtonHitArea\" Background=\"Transparent\">",
                StringComparison.Ordinal)
            && xaml.Contains("<Setter Property=\"Width\" Value=\"54\" />", StringComparison.Ordinal)
            && xaml.Contains("x:Name=\"NotificationUnreadDot\"", StringComparison.Ordinal)
            && xaml.Contains("Margin=\"0,6,9,0\"", StringComparison.Ordinal)
            && xaml.Contains("Background=\"#EF3340\"", StringComparison.Ordinal)
            && xaml.Contains("Visibility=\"{Binding NotificationBadgeVisibility}\"", StringComparison.Ordinal),
            "sino do programa deve usar desenho limpo e colorido, ter toda a área interna clicável e sobrepor o ponto vermelho ao ícone");
        // The panel must bind AppNotifications through an ItemsControl on row 1. It must not be
        // wrapped in the height-capped ScrollViewer, so the list grows with its items.
        Assert(xaml.Contains("Tag=\"NotificationAutoHeightPanel\"", StringComparison.Ordinal)
            && xaml.Contains("<ItemsControl Grid.Row=\"1\" ItemsSource=\"{Binding AppNotifications}\">",
                StringComparison.Ordinal)
            && !xaml.Contains("<ScrollViewer Grid.Row=\"1\" MaxHeight=\"390\"",
                StringComparison.Ordinal),
            "painel de notificações deve crescer com os avisos sem exibir barra de rolagem interna");
        // The three gradient stops are matched together with their offsets 0, 0.52 and 1. Moving a
        // stop or changing a colour fails this check.
        Assert(xaml.Contains("Tag=\"NotificationItemGradient\"", StringComparison.Ordinal)
            && xaml.Contains("<GradientStop Color=\"#2448D8\" Offset=\"0\" />", StringComparison.Ordinal)
            && xaml.Contains("<GradientStop Color=\"#7C3AED\" Offset=\"0.52\" />", StringComparison.Ordinal)
            && xaml.Contains("<GradientStop Color=\"#EC4899\" Offset=\"1\" />", StringComparison.Ordinal),
            "linhas das notificações devem repetir o gradiente azul, roxo e rosa do Buscar backup");
        // Ties three sources together: the XAML buttons and their visibility bindings, the view
        // model commands and prefix-dismiss handler, and the update service text. That service
        // text dismisses every notification whose id starts with "update-" and installs with
        // skipInstallationPrompt set.
        Assert(xaml.Contains("Content=\"Atualizar\"", StringComparison.Ordinal)
            && xaml.Contains("Content=\"Depois\"", StringComparison.Ordinal)
            && xaml.Contains("Visibility=\"{Binding UpdateActionsVisibility}\"", StringComparison.Ordinal)
            && xaml.Contains("Visibility=\"{Binding StandardActionsVisibility}\"", StringComparison.Ordinal)
            && viewModel.Contains("UpdateFromNotificationCommand", StringComparison.Ordinal)
            && viewModel.Contains("DeferUpdateNotificationCommand", StringComparison.Ordinal)
            && viewModel.Contains("OnAppNotificationsDismissedByPrefix", StringComparison.Ordinal)
            && updateService.Contains("InstallUpdateFromNotificationAsync", StringComparison.Ordinal)
            && updateService.Contains("DismissByPrefix(\"update-\")", StringComparison.Ordinal)
            && updateService.Contains("skipInstallationPrompt: true", StringComparison.Ordinal),
            "notificação de update deve iniciar o fluxo guiado e desaparecer após instalar ou confirmar a versão atual");

        // These objects are constructed for real, unlike the text checks. The six-argument
        // constructor, taking an id, three strings and two booleans, is compiled against here, so
        // changing its signature breaks the build of these checks.
        var update = new GallaRia.ViewModels.AppNotificationItemViewModel(
            "update-available:12.0.3",
            "Atualização disponível",
            "Nova versão disponível.",
            "info",
            false,
            true);
        // The ordinary item differs from the update item both in its id prefix and in its last
        // boolean argument. The assertion below therefore covers the pair of inputs together, not
        // either one alone.
        var ordinary = new GallaRia.ViewModels.AppNotificationItemViewModel(
            "license-expiry:test",
            "Expiração próxima",
            "Licença próxima do vencimento.",
            "warning",
            false,
            false);

        // For each item the two visibility properties must be opposite: update items show only the
        // update actions, others only the standard actions. System.Windows.Visibility is a WPF
        // type, so these checks run with the WPF assemblies loaded.
        Assert(update.IsUpdateNotification
            && update.UpdateActionsVisibility == System.Windows.Visibility.Visible
            && update.StandardActionsVisibility == System.Windows.Visibility.Collapsed
            && !ordinary.IsUpdateNotification
            && ordinary.UpdateActionsVisibility == System.Windows.Visibility.Collapsed
            && ordinary.StandardActionsVisibility == System.Windows.Visibility.Visible,
            "somente notificações update-* devem exibir as ações de atualização");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the web licensing side: the admin dashboard page, the customer profile page, PHP
    /// endpoints and SQL migrations. Thirteen sources are read up front. Each assertion then groups
    /// the snippets one feature needs across page, API and database.
    /// </summary>
    private static Task AdminDashboardThemeContract(string tempRoot)
    {
        string html = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "admin.html")));
        string listUsers = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "admin_users.php")));
        string preferences = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "account_preferences_update.php")));
        string profileUpdate = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "account_basic_profile_update.php")));
        string authentication = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "me.php")));
        string migration = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "migration_user_theme_v7.sql")));
        string winPeLimits = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "migration_winpe_limits_v8.sql")));
        string winPeUnlimitedMigration = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "migration_winpe_unlimited_v9.sql")));
        string winPeRegistration = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "winpe_media_register.php")));
        string winPeManifest = File.ReadAllText(FindRepositoryFile(
            Path.Combine("Services", "WinPeManifestService.cs")));
        string winPeDeletion = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "admin_winpe_delete.php")));
        string adminLicenseUpdate = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "admin_license_update.php")));
        string machineDisconnect = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "machine_disconnect.php")));
        string profile = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", "profile.html")));

        // The layout must start with the sidebar-collapsed class and expand through the hover
        // selector. The explicit toggle button id must be absent, so hover is the only expansion
        // path the page keeps.
        Assert(html.Contains("class=\"dashboard-grid\"", StringComparison.Ordinal)
            && html.Contains("class=\"mobile-nav\"", StringComparison.Ordinal)
            && html.Contains("class=\"app sidebar-collapsed hidden\"", StringComparison.Ordinal)
            && html.Contains(".app.sidebar-collapsed .sidebar:hover", StringComparison.Ordinal)
            && !html.Contains("id=\"sidebar-toggle\"", StringComparison.Ordinal),
            "dashboard administrativo deve ter cartões responsivos, navegação mobile e menu recolhido que expande no hover");
        // The carousel buttons and renderFeaturedClient are matched by id and function name, so
        // renaming them in the page script breaks this check.
        Assert(html.Contains("logo-lorvimex-admin.png", StringComparison.Ordinal)
            && html.Contains("class=\"nav-separator\"", StringComparison.Ordinal)
            && html.Contains("fill=\"currentColor\" stroke=\"none\"", StringComparison.Ordinal)
            && html.Contains("id=\"featured-prev\"", StringComparison.Ordinal)
            && html.Contains("id=\"featured-next\"", StringComparison.Ordinal)
            && html.Contains("function renderFeaturedClient()", StringComparison.Ordinal),
            "ADMIN deve usar o logo próprio, separar painel e conta, diferenciar ícones preenchidos e permitir navegar entre clientes");
        // The PHP line uses the ?: operator, so an avatar_url that is null or an empty string
        // falls back to google_picture_url. For example, an empty avatar_url with a stored Google
        // picture yields the picture URL.
        Assert(html.Contains("<div class=\"avatar\">${avatarContent(u)}</div>",
                StringComparison.Ordinal)
            && html.Contains(".avatar img{width:100%;height:100%;object-fit:cover}",
                StringComparison.Ordinal)
            && listUsers.Contains(
                "$user['avatar_url'] = $user['avatar_url'] ?: $user['google_picture_url'];",
                StringComparison.Ordinal),
            "lista de clientes do ADMIN deve mostrar a foto do perfil e usar iniciais apenas como reserva");
        // Each dashboard card must carry a data-view target and its exact aria-label. The three
        // client cards all point to the clients view, while the upgrade card points to requests.
        Assert(html.Contains("class=\"stat\" data-view=\"clients\" aria-label=\"Abrir clientes\"",
                StringComparison.Ordinal)
            && html.Contains("data-view=\"clients\" aria-label=\"Abrir clientes e licenças ativas\"",
                StringComparison.Ordinal)
            && html.Contains("data-view=\"clients\" aria-label=\"Abrir clientes e máquinas ativadas\"",
                StringComparison.Ordinal)
            && html.Contains("data-view=\"requests\" aria-label=\"Abrir solicitações de upgrade\"",
                StringComparison.Ordinal)
            && html.Contains("backdrop-filter:blur(22px) saturate(1.42)", StringComparison.Ordinal),
            "cards da dashboard devem navegar para Clientes ou Solicitações e o menu mobile deve usar vidro luminoso");
        // The period expression never goes below 7. An empty select gives Number('') = 0, which ||
        // turns into 7. A value of 30 stays 30, and a value of 3 would be raised to 7 by Math.max.
        Assert(html.Contains("id=\"activity-period\"", StringComparison.Ordinal)
            && html.Contains("<option value=\"30\">30 dias</option>", StringComparison.Ordinal)
            && html.Contains("<option value=\"90\">90 dias</option>", StringComparison.Ordinal)
            && html.Contains(
                "const period=Math.max(7,Number($('activity-period')?.value)||7)",
                StringComparison.Ordinal)
            && html.Contains(
                "setAttribute('aria-label',`Atividade dos últimos ${period} dias`)",
                StringComparison.Ordinal),
            "filtro de atividade recente deve recalcular o gráfico para 7, 30 ou 90 dias");
        Assert(html.Contains("class=\"update-copy\"", StringComparison.Ordinal)
            && html.Contains(".update-copy{display:grid;min-width:0;gap:4px}",
                StringComparison.Ordinal),
            "atualizações recentes devem separar título, cliente ou plano e data sem colar os textos");
        // min(1120px, calc(100vw - 40px)) keeps the modal inside the viewport: a 1000px window
        // gives 960px, while a 1600px window stops at 1120px. The max-height and overflow-y rules
        // then scroll tall content inside the modal.
        Assert(html.Contains(
                ".modal.profile{width:min(1120px,calc(100vw - 40px));max-height:calc(100vh - 32px);overflow-y:auto",
                StringComparison.Ordinal),
            "modais amplos de clientes devem caber na área útil e usar rolagem interna em telas menores");
        // The admin profile must call the password, Google link, Google unlink and preferences
        // endpoints, and apply the stored theme_preference. Meanwhile the e-mail field keeps its
        // read-only class.
        Assert(html.Contains("html[data-theme=\"dark\"]", StringComparison.Ordinal)
            && html.Contains("openAdminProfile", StringComparison.Ordinal)
            && html.Contains("id=\"admin-avatar-crop\"", StringComparison.Ordinal)
            && html.Contains("/account_password_update.php", StringComparison.Ordinal)
            && html.Contains("/google_link.php", StringComparison.Ordinal)
            && html.Contains("/google_unlink.php", StringComparison.Ordinal)
            && html.Contains("class=\"admin-email-readonly\"", StringComparison.Ordinal)
            && html.Contains("/account_preferences_update.php", StringComparison.Ordinal)
            && html.Contains("applyTheme(currentAdmin.theme_preference", StringComparison.Ordinal),
            "perfil administrativo deve editar nome, foto, senha, Google e tema mantendo o e-mail somente leitura");
        // The allowed themes are matched as the literal PHP array ['light', 'dark']. The migration
        // must use ADD COLUMN IF NOT EXISTS, which adds the column to an existing users table and
        // does nothing when it is already there.
        Assert(preferences.Contains("require_auth($pdo)", StringComparison.Ordinal)
            && preferences.Contains("['light', 'dark']", StringComparison.Ordinal)
            && preferences.Contains("UPDATE users SET theme_preference", StringComparison.Ordinal)
            && authentication.Contains("'theme_preference'", StringComparison.Ordinal)
            && migration.Contains("ADD COLUMN IF NOT EXISTS theme_preference", StringComparison.Ordinal),
            "API e migração devem persistir apenas temas válidos sem recriar a tabela de usuários");
        Assert(profileUpdate.Contains("first_name", StringComparison.Ordinal)
            && profileUpdate.Contains("last_name", StringComparison.Ordinal)
            && profileUpdate.Contains("O nome confirmado pelo Google não pode ser alterado",
                StringComparison.Ordinal),
            "edição básica do perfil deve salvar nome e sobrenome e preservar identidades confirmadas pelo Google");
        // WinPE registration is pinned by tokens for authentication, FOR UPDATE row locking,
        // check_only mode, the unlimited flag, source and authorized device fingerprints, three
        // error codes and hash_equals comparison. The manifest service must not contain
        // RefreshConnectedWinPeLicenses. The limits migration must default to 0, and the later
        // migration must set max_winpe_media to 0.
        Assert(html.Contains("Quantidade livre", StringComparison.Ordinal)
            && adminLicenseUpdate.Contains("max_winpe_media", StringComparison.Ordinal)
            && winPeRegistration.Contains("FOR UPDATE", StringComparison.Ordinal)
            && winPeRegistration.Contains("require_auth($pdo)", StringComparison.Ordinal)
            && winPeRegistration.Contains("check_only", StringComparison.Ordinal)
            && winPeRegistration.Contains("winpe_unlimited", StringComparison.Ordinal)
            && winPeRegistration.Contains("winpe_machine_not_authorized", StringComparison.Ordinal)
            && winPeRegistration.Contains("source_device_fingerprint", StringComparison.Ordinal)
            && winPeRegistration.Contains("authorized_device_fingerprint", StringComparison.Ordinal)
            && winPeRegistration.Contains("winpe_hardware_mismatch", StringComparison.Ordinal)
            && winPeRegistration.Contains("winpe_license_mismatch", StringComparison.Ordinal)
            && winPeRegistration.Contains("hash_equals", StringComparison.Ordinal)
            && !winPeManifest.Contains("RefreshConnectedWinPeLicenses", StringComparison.Ordinal)
            && winPeLimits.Contains("DEFAULT 0", StringComparison.Ordinal)
            && winPeUnlimitedMigration.Contains("authorized_device_fingerprint", StringComparison.Ordinal)
            && winPeUnlimitedMigration.Contains(
                "UPDATE licenses SET max_winpe_media = 0",
                StringComparison.Ordinal),
            "WinPE deve ter quantidade livre e exigir usuário, licença, máquina emissora e hardware a cada 7 dias");
        // The disconnect endpoint must delete one activation through a bound id placeholder and
        // mark linked media revoked using the authorized fingerprint. The profile page must expose
        // the clear-all action.
        Assert(profile.Contains("Limpar máquinas", StringComparison.Ordinal)
            && profile.Contains("disconnectAllMachines", StringComparison.Ordinal)
            && machineDisconnect.Contains("DELETE FROM license_activations WHERE id = ?", StringComparison.Ordinal)
            && machineDisconnect.Contains("authorized_device_fingerprint", StringComparison.Ordinal)
            && machineDisconnect.Contains("SET status = 'revoked'", StringComparison.Ordinal),
            "cliente deve conseguir limpar uma ou todas as máquinas e revogar os WinPE vinculados");
        // WinPE deletion is tied to an endpoint whose source must call require_admin and issue the
        // DELETE on winpe_media.
        Assert(html.Contains("Excluir máquina", StringComparison.Ordinal)
            && html.Contains("Excluir WinPE", StringComparison.Ordinal)
            && html.Contains("/admin_winpe_delete.php", StringComparison.Ordinal)
            && winPeDeletion.Contains("require_admin($pdo)", StringComparison.Ordinal)
            && winPeDeletion.Contains("DELETE FROM winpe_media", StringComparison.Ordinal),
            "administrador deve poder excluir máquinas e mídias WinPE individualmente por cliente");
        // Only the presence of the messaging link prefix and the link class is checked, not how
        // the phone number is placed into the link.
        Assert(html.Contains("https://wa.me/", StringComparison.Ordinal)
            && html.Contains("profile-item-link", StringComparison.Ordinal),
            "WhatsApp do cliente deve abrir uma conversa ao clicar no dado do perfil");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the public landing page: product names, account and purchase entry points, the listed
    /// prices, public configuration exposure, mobile layout rules, and that each referenced image
    /// exists on disk.
    /// </summary>
    private static Task PublicLandingPageContract(string tempRoot)
    {
        string html = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "site", "index.html")));
        // The asset folder is derived from wherever index.html was found, so the script,
        // stylesheet and images must sit in an assets folder beside that page. They are read by
        // direct path, so a missing script or stylesheet throws from File.ReadAllText.
        string assetDirectory = Path.Combine(
            Path.GetDirectoryName(FindRepositoryFile(Path.Combine("web", "site", "index.html")))!,
            "assets");
        string script = File.ReadAllText(Path.Combine(assetDirectory, "site.js"));
        string styles = File.ReadAllText(Path.Combine(assetDirectory, "site.css"));
        string htaccess = File.ReadAllText(FindRepositoryFile(
            Path.Combine("web", "license-api", ".htaccess")));

        // All four product names must appear in the page text for the ecosystem headline check to
        // pass.
        Assert(html.Contains("Quatro sistemas.", StringComparison.Ordinal)
            && html.Contains("TechFlow", StringComparison.Ordinal)
            && html.Contains("LORVIMEX ERP", StringComparison.Ordinal)
            && html.Contains("Equipment Test", StringComparison.Ordinal)
            && html.Contains("CloneMaster+", StringComparison.Ordinal),
            "landing pública deve apresentar as quatro soluções prontas do ecossistema Lorvimex");
        // The account entry is matched by its full profile address, its link label and the
        // purchase section id.
        Assert(html.Contains("https://account.example/profile.html", StringComparison.Ordinal)
            && html.Contains("Área do cliente", StringComparison.Ordinal)
            && html.Contains("id=\"comprar\"", StringComparison.Ordinal),
            "landing deve oferecer acesso discreto à conta e uma seção de contratação");
        // The empty-path rewrite rule with R=302 sends the domain root to profile.html as a
        // temporary redirect. DirectoryIndex names the same page, so the profile page, not the
        // admin page, is served for the directory.
        Assert(htaccess.Contains("DirectoryIndex profile.html", StringComparison.Ordinal)
            && htaccess.Contains("RewriteRule ^$ profile.html [L,R=302]", StringComparison.Ordinal),
            "raiz de account.example deve redirecionar para o perfil sem tornar o ADMIN a página padrão");
        // The page must carry the product code and both literal prices, and the script must
        // reference the public config endpoint. Editing a price in the page therefore means
        // editing it here as well.
        Assert(script.Contains("https://account.example/public_config.php", StringComparison.Ordinal)
            && html.Contains("data-product-code=\"lorvimex-completo\"", StringComparison.Ordinal)
            && html.Contains("R$ 279,99", StringComparison.Ordinal)
            && html.Contains("Pix R$ 251,99", StringComparison.Ordinal),
            "preços de reserva do Lorvimex Completo devem sincronizar dinamicamente com o catálogo público");
        // The public config endpoint is located through the license API folder, separately from
        // the landing page assets.
        string publicConfig = File.ReadAllText(FindRepositoryFile(Path.Combine(
            "web", "license-api", "public_config.php")));
        // The public key field name must be present, and the desktop OAuth client secret name must
        // be absent. The secret name may not appear anywhere in that file's text, comments
        // included.
        Assert(publicConfig.Contains("mercadopago_public_key", StringComparison.Ordinal)
            && !publicConfig.Contains("google_desktop_client_secret", StringComparison.Ordinal),
            "configuração pública deve expor apenas chaves públicas e nunca segredos OAuth");
        // The stylesheet must keep the hero pseudo-element, the horizontal overflow rule and the
        // 620px breakpoint as literal text.
        Assert(styles.Contains(".hero::after", StringComparison.Ordinal)
            && styles.Contains("overflow-x: hidden", StringComparison.Ordinal)
            && styles.Contains("@media (max-width: 620px)", StringComparison.Ordinal),
            "landing deve conter brilhos decorativos sem criar rolagem horizontal no mobile");
        // The history screenshot name appears both here and in the asset list below, so renaming
        // that image means updating both places.
        Assert(html.Contains("clonemaster-historico-12.0.16.jpg", StringComparison.Ordinal)
            && styles.Contains(".shot img", StringComparison.Ordinal)
            && styles.Contains("object-fit: contain", StringComparison.Ordinal),
            "capturas devem preservar a proporção integral e destacar a restauração do CloneMaster+");
        // Every required image is tested with File.Exists in turn, and each failure message names
        // the specific asset that was not found.
        foreach (string asset in new[]
        {
            "logo-lorvimex-white.png", "techflow-dashboard-2026.png", "gestao-dashboard-2026.png",
            "equipment-web-dashboard-2026.png", "clonemaster-historico-12.0.16.jpg"
        })
        {
            Assert(File.Exists(Path.Combine(assetDirectory, asset)),
                $"asset público ausente: {asset}");
        }

        return Task.CompletedTask;
    }
}
