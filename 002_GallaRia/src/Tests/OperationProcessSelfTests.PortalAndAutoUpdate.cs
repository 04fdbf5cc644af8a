/*
 * Checks source-level contracts by loading repository files as text and asserting that given
 * markup, SQL, PHP, script and C# fragments are present, absent or in a given order. Three static
 * methods share one pattern: read every file they need, run a chain of ordinal substring tests
 * joined with &&, and pass each result to Assert with a Portuguese message stating the rule. Only
 * the file picker contract builds real view-model objects, and only the auto-update contract calls
 * the manifest parser and version comparer directly, with inline manifests and version pairs. Each
 * method returns a completed task once all its assertions have run.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.ViewModels;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OperationCanceledException = System.OperationCanceledException;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Checks the customer web portal through text fragments in the page and its PHP and SQL
    /// sources: profile layout, avatar handling, machine disconnect, login and password flows,
    /// notifications, catalog, registration and locked identity fields.
    /// </summary>
    static Task CustomerPortalVisualAndAvatarContract(string root)
    {
        // All sources are loaded before the first assertion, so every rule below tests file text
        // rather than server behaviour; a renamed class, reformatted CSS or respaced SQL breaks a
        // match even when the feature still works.
        var profile = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "profile.html")));
        var googleAuth = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "google_auth.php")));
        var me = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "me.php")));
        var photoMigration = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "migration_profile_avatar_v4.sql")));
        var machineDisconnect = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "machine_disconnect.php")));
        var avatarUpdate = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "avatar_update.php")));
        var googleUnlink = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "google_unlink.php")));
        var passwordUpdate = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "account_password_update.php")));
        var profileUpdate = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "profile_update.php")));
        var accountComplete = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "account_complete.php")));
        var notificationUpdate = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "notification_update.php")));
        var catalogMigration = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "migration_catalog_notifications_v5.sql")));
        var identityMigration = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "migration_account_identity_v6.sql")));
        var documentValidate = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "document_validate.php")));
        var invite = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "invite.html")));
        var admin = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "license-api", "admin.html")));
        // Fragments inside one Assert are joined with &&, so any single absent fragment fails the
        // whole rule, and the message names the rule rather than the fragment that was not found.
        Assert(profile.Contains("dashboard-greeting", StringComparison.Ordinal)
            && profile.Contains("profile-reference", StringComparison.Ordinal)
            && profile.Contains("plans-reference", StringComparison.Ordinal)
            && profile.Contains("license-reference", StringComparison.Ordinal)
            && profile.Contains("empty-reference", StringComparison.Ordinal),
            "a Área do Cliente deve manter a composição visual aprovada");
        // The card and header render the photo from account.user.avatar_url through avatarMarkup,
        // the same field that me.php fills using the fallback checked at the end of this method.
        Assert(profile.Contains("function avatarMarkup", StringComparison.Ordinal)
            && profile.Contains("account.user.avatar_url", StringComparison.Ordinal),
            "cartão e cabeçalho devem usar a foto retornada pela conta");
        // The fragments are the minified CSS exactly as written, with no spaces around the colon
        // or before !important; a formatter that adds whitespace makes this rule fail.
        Assert(profile.Contains("body:not(.auth-mode){height:100%!important", StringComparison.Ordinal)
            && profile.Contains("overflow-y:scroll!important", StringComparison.Ordinal),
            "a área autenticada deve manter um contêiner vertical explicitamente rolável");
        // A negative and a positive check together: the WinPE counter class must be gone from the
        // profile card, while the pill inside the license strip must exist.
        Assert(!profile.Contains("profile-winpe", StringComparison.Ordinal)
            && profile.Contains("winpe-pill", StringComparison.Ordinal),
            "o contador WinPE deve aparecer somente dentro da faixa de licenças");
        // The crop editor posts to avatar_update.php, and the getimagesizefromstring call there
        // lets the endpoint check that the uploaded bytes decode as an image before it stores
        // them.
        Assert(profile.Contains("avatar-crop", StringComparison.Ordinal)
            && profile.Contains("/avatar_update.php", StringComparison.Ordinal)
            && avatarUpdate.Contains("getimagesizefromstring", StringComparison.Ordinal),
            "editor deve recortar, validar e persistir a foto escolhida");
        // The disconnect query must filter on the license alias's user_id with a ? placeholder,
        // which ties the machine being removed to licenses owned by the signed-in user.
        Assert(profile.Contains("/machine_disconnect.php", StringComparison.Ordinal)
            && machineDisconnect.Contains("AND l.user_id = ?", StringComparison.Ordinal),
            "cliente deve desconectar somente máquinas de suas próprias licenças");
        // Unlinking Google must produce a password hash so the account keeps a way to sign in, and
        // the password change must call password_verify; the test only sees that both PHP calls
        // appear in their files.
        Assert(profile.Contains("/google_unlink.php", StringComparison.Ordinal)
            && googleUnlink.Contains("password_hash", StringComparison.Ordinal)
            && profile.Contains("/account_password_update.php", StringComparison.Ordinal)
            && passwordUpdate.Contains("password_verify", StringComparison.Ordinal),
            "editor deve gerenciar Google e senha sem bloquear o acesso da conta");
        // The first check ignores case, so an SQL assignment written as EMAIL = or Email = also
        // fails the rule; the second looks for the e-mail key in a PHP array literal and is
        // case-sensitive.
        Assert(!profileUpdate.Contains("email =", StringComparison.OrdinalIgnoreCase)
            && !profileUpdate.Contains("'email' =>", StringComparison.Ordinal),
            "e-mail da conta não pode ser alterado pelo editor de perfil");
        // The ternary fragment means completing account data hashes a new password only when one
        // was typed; with an empty password the stored hash is kept, which pairs with the page
        // returning to login mode on error and the has_password flag sent after Google sign-in.
        Assert(profile.Contains("setAuthMode('login');message(e.message", StringComparison.Ordinal)
            && profile.Contains("Sua conta já existe e sua senha foi preservada", StringComparison.Ordinal)
            && accountComplete.Contains("$password !== '' ? password_hash", StringComparison.Ordinal)
            && googleAuth.Contains("'has_password' => !empty($user['password_hash'])", StringComparison.Ordinal),
            "login existente não pode ser desviado para criação nem substituir a senha ao completar dados");
        // The last negative check forbids the span that drew the decorative icon circle; read and
        // deleted states are expected to live in the user_notification_states table.
        Assert(profile.Contains("notification-bell", StringComparison.Ordinal)
            && profile.Contains("collectNotifications", StringComparison.Ordinal)
            && profile.Contains("markAllNotificationsRead", StringComparison.Ordinal)
            && profile.Contains("updateNotification", StringComparison.Ordinal)
            && !profile.Contains("<span class=\"notification-icon\"", StringComparison.Ordinal)
            && notificationUpdate.Contains("user_notification_states", StringComparison.Ordinal),
            "sino deve apresentar, marcar como lidas e excluir notificações sem círculos decorativos");
        // The short ternary swaps an empty state array for a stdClass because json_encode writes
        // an empty PHP array as [] but an empty object as {}, so the page always receives an
        // object for the state map.
        Assert(me.Contains("$notification_states ?: new stdClass()", StringComparison.Ordinal),
            "conta sem notificações deve responder com objeto JSON vazio em vez de lista vazia");
        // The bundle logo function must return the product's own logo first whenever logo_url is
        // set, and the gradient literal must match character for character, angle and colour stops
        // included.
        Assert(profile.Contains("openProductChoice", StringComparison.Ordinal)
            && profile.Contains("bundle-logos", StringComparison.Ordinal)
            && profile.Contains("class=\"bundle-title-gradient\"", StringComparison.Ordinal)
            && profile.Contains("linear-gradient(100deg,#168bff 0%,#7c3aed 52%,#f238b1 100%)", StringComparison.Ordinal)
            && profile.Contains("function bundleLogo(product){if(product?.logo_url)return productLogo(product);", StringComparison.Ordinal)
            && admin.Contains("bundle_product_codes", StringComparison.Ordinal)
            && admin.Contains("m-logo-file", StringComparison.Ordinal)
            && catalogMigration.Contains("license_bundle_items", StringComparison.Ordinal)
            && catalogMigration.Contains("license_email_events", StringComparison.Ordinal),
            "catálogo deve priorizar o logo próprio do pacote completo e distinguir os softwares individuais");
        // Registration must offer individual and company person types with CPF/CNPJ and phone
        // masks, a plain create-account button without the trial wording, and server-side identity
        // validation that the invite page also calls.
        Assert(profile.Contains("Pessoa física", StringComparison.Ordinal)
            && profile.Contains("Pessoa jurídica", StringComparison.Ordinal)
            && profile.Contains("function maskCpfCnpj", StringComparison.Ordinal)
            && profile.Contains("function maskPhone", StringComparison.Ordinal)
            && profile.Contains(">Criar conta</button>", StringComparison.Ordinal)
            && !profile.Contains("Criar conta com 7 dias grátis", StringComparison.Ordinal)
            && documentValidate.Contains("validate_registration_identity", StringComparison.Ordinal)
            && documentValidate.Contains("ensure_document_available", StringComparison.Ordinal)
            && identityMigration.Contains("legal_name", StringComparison.Ordinal)
            && invite.Contains("document_validate.php", StringComparison.Ordinal),
            "cadastro deve separar PF/PJ, mascarar dados e validar identidade gratuitamente");
        // Locks are checked on both sides: the page reads the locked flags, while
        // profile_update.php must hold the rejection messages, so an edited request still cannot
        // change a name confirmed by Google or a verified document.
        Assert(profile.Contains("account.user.name_locked", StringComparison.Ordinal)
            && profile.Contains("account.user.document_locked", StringComparison.Ordinal)
            && profile.Contains("Nome confirmado pela conta Google", StringComparison.Ordinal)
            && profileUpdate.Contains("O nome confirmado pelo Google não pode ser alterado", StringComparison.Ordinal)
            && profileUpdate.Contains("O CPF ou CNPJ verificado não pode ser alterado", StringComparison.Ordinal)
            && googleAuth.Contains("'name_locked' => true", StringComparison.Ordinal)
            && invite.Contains("googleTokenName", StringComparison.Ordinal)
            && invite.Contains("$('full_name').readOnly=true", StringComparison.Ordinal),
            "dados autoconfirmados por Google e Receita devem ficar bloqueados também no servidor");
        // The signup card's height is capped at the dynamic viewport minus 32 pixels with its own
        // vertical scroll, and the document status span must appear in the markup as written.
        Assert(profile.Contains("max-height:calc(100dvh - 32px)", StringComparison.Ordinal)
            && profile.Contains("overflow-y:auto", StringComparison.Ordinal)
            && profile.Contains("<span id=\"signup-document-status\"", StringComparison.Ordinal),
            "card de cadastro deve rolar internamente e manter a validação logo abaixo do CPF/CNPJ");
        // The short ternary in me.php uses the uploaded avatar when it is non-empty and the Google
        // picture otherwise, and the migration must add both columns so the fallback persists
        // between sign-ins.
        Assert(googleAuth.Contains("google_picture_url", StringComparison.Ordinal)
            && me.Contains("$profile['avatar_url'] ?: $profile['google_picture_url']", StringComparison.Ordinal)
            && photoMigration.Contains("avatar_url", StringComparison.Ordinal)
            && photoMigration.Contains("google_picture_url", StringComparison.Ordinal),
            "foto própria deve ter prioridade e Google deve funcionar como fallback persistente");
        // Every check above is synchronous; returning a completed task satisfies the Task return
        // type without an async method.
        return Task.CompletedTask;
    }
    /// <summary>
    /// Builds picker items for a real folder and file, then checks that the main view model's
    /// source uses the system dialogs on Windows and the in-app picker under WinPE.
    /// </summary>
    static Task LorvimexFilePickerContract(string root)
    {
        // The folder sits under the root passed in, and the N format gives 32 hex digits with no
        // hyphens, so each run gets its own folder name.
        var folder = Path.Combine(root, $"picker-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        var image = Path.Combine(folder, "imagem-teste.brdx");
        // Thirty-two zero bytes are enough because only the name, extension and size reach the
        // item under test, not the content.
        File.WriteAllBytes(image, new byte[32]);

        // The boolean separates folders from files here: true for the created folder, false for
        // the image file.
        var directory = new FilePickerItemViewModel(folder, true);
        var lorvimexImage = new FilePickerItemViewModel(image, false);
        Assert(directory.IsDirectory && directory.KindLabel == "Pasta",
            "seletor próprio deve distinguir navegação de pasta");
        // The .brdx file must get the image label and its plain file name, and its detail text
        // must contain B, which the test takes as the unit of the 32-byte size.
        Assert(!lorvimexImage.IsDirectory
            && lorvimexImage.KindLabel == "Imagem Lorvimex"
            && lorvimexImage.Name == "imagem-teste.brdx"
            && lorvimexImage.Detail.Contains("B", StringComparison.Ordinal),
            "seletor próprio deve exibir imagens Lorvimex com nome e tamanho");

        // The remaining rules read MainViewModel.cs as text: on Windows the file and folder
        // dialogs must store FileName and SelectedPath, and the WinPE branch must open the in-app
        // picker for restore images.
        var source = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        Assert(source.Contains("new Microsoft.Win32.OpenFileDialog", StringComparison.Ordinal)
            && source.Contains("Title = \"Selecionar pacote ou imagem\"", StringComparison.Ordinal)
            && source.Contains("Filter = \"Imagens Lorvimex (*.brdx;*.brudimg;*.lorvimex)", StringComparison.Ordinal)
            && source.Contains("if (IsRunningInWindowsPe)", StringComparison.Ordinal)
            && source.Contains("OpenFilePicker(\n                FilePickerMode.RestoreImage", StringComparison.Ordinal)
            && source.Contains("FindWinPeRestoreImageDirectory", StringComparison.Ordinal)
            && source.Contains("new System.Windows.Forms.FolderBrowserDialog", StringComparison.Ordinal)
            && source.Contains("Description = \"Selecionar destino padrão\"", StringComparison.Ordinal)
            && source.Contains("RestoreArchivePath = dialog.FileName", StringComparison.Ordinal)
            && source.Contains("BackupDestinationPath = dialog.SelectedPath", StringComparison.Ordinal),
            "Windows deve usar o Explorer e o WinPE deve usar o seletor próprio sem depender de COM");
        return Task.CompletedTask;
    }
    /// <summary>
    /// Checks startup wiring, the update service, the settings screen, installer sources, the
    /// public product page and release scripts by substring, then runs the manifest parser and
    /// version comparer on real and inline data.
    /// </summary>
    static Task WixAutoUpdateContract(string root)
    {
        // The files span the project, entry point, startup window, view model, settings, update
        // service, prompt window, release scripts, three installer sources and the public product
        // page.
        var project = File.ReadAllText(FindRepositoryFile("Lorvimex.CloneMaster.11.csproj"));
        var program = File.ReadAllText(FindRepositoryFile("Program.cs"));
        var app = File.ReadAllText(FindRepositoryFile("App.xaml.cs"));
        var main = File.ReadAllText(FindRepositoryFile("MainWindow.xaml.cs"));
        var mainView = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        var settings = File.ReadAllText(FindRepositoryFile(Path.Combine("Models", "ApplicationSettings.cs")));
        var service = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "AutoUpdateService.cs")));
        var updateWindow = File.ReadAllText(FindRepositoryFile("UpdatePromptWindow.xaml"));
        var deploy = File.ReadAllText(FindRepositoryFile(Path.Combine("scripts", "deploy-velopack-release.sh")));
        var dropboxPublish = File.ReadAllText(FindRepositoryFile(Path.Combine("scripts", "Publish-DropboxRelease.ps1")));
        var dropboxCredentials = File.ReadAllText(FindRepositoryFile(Path.Combine("scripts", "Save-DropboxCredentials.ps1")));
        var wixBundle = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.Bundle", "Bundle.wxs")));
        var wixProduct = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.ProductMsi", "Product.wxs")));
        var wixUi = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.Bootstrapper", "MainWindow.xaml")));
        var siteManifest = File.ReadAllText(FindRepositoryFile(Path.Combine("web", "site", "clonemaster.html")));
        // The Velopack reference is matched only up to the opening quote of Version, so any
        // package version passes; with App.xaml as a Page instead of ApplicationDefinition, WPF
        // generates no Main and the StartupObject named here becomes the entry point.
        Assert(project.Contains("<PackageReference Include=\"Velopack\" Version=\"", StringComparison.Ordinal)
            && project.Contains("<StartupObject>GallaRia.Program</StartupObject>", StringComparison.Ordinal)
            && project.Contains("<ApplicationDefinition Remove=\"App.xaml\" />", StringComparison.Ordinal)
            && project.Contains("<Page Include=\"App.xaml\" />", StringComparison.Ordinal),
            "projeto deve usar Velopack com Main explícito e App.xaml como Page");
        // Only presence is checked here, not that the Velopack call precedes InitializeComponent;
        // the IndexOf pair in the service rule below is how this method enforces order.
        Assert(program.Contains("VelopackApp.Build().Run();", StringComparison.Ordinal)
            && program.Contains("app.InitializeComponent();", StringComparison.Ordinal),
            "Main deve rodar Velopack antes de iniciar o WPF");
        Assert(app.Contains("internal static void Log", StringComparison.Ordinal)
            && main.Contains("_viewModel.CheckForUpdatesOnStartupAsync()", StringComparison.Ordinal)
            && main.Contains("UpdateInstallerReady", StringComparison.Ordinal),
            "checagem de update deve ser assíncrona no Loaded e logar sem travar a UI");
        // The IndexOf pair is a text-order rule: opening partialPath for hashing must appear
        // before the move to installerPath, so the digest is taken on the partial download before
        // it gets its final name, and when the move line is not found IndexOf yields -1 and the
        // rule fails. The other fragments require the SHA256 hash, the operation gate, the
        // scheduled-installer flag, a PowerShell wait on the process id before Start-Process, the
        // Velopack check-download-apply path and notices for disabled or postponed installs.
        Assert(settings.Contains("AutoUpdateEnabled", StringComparison.Ordinal)
            && service.Contains("https://lorvimex.com.br/updates", StringComparison.Ordinal)
            && service.Contains("https://www.dropbox.com/scl/fi/", StringComparison.Ordinal)
            && service.Contains("wix-release.json", StringComparison.Ordinal)
            && service.Contains("DownloadAndValidateWixInstallerAsync", StringComparison.Ordinal)
            && service.Contains("SHA256.HashDataAsync", StringComparison.Ordinal)
            && service.Contains("LaunchInstallerAfterCurrentProcessExit", StringComparison.Ordinal)
            && service.Contains("while (Get-Process -Id", StringComparison.Ordinal)
            && service.Contains("Start-Process -FilePath", StringComparison.Ordinal)
            && service.Contains("new UpdateProgress", StringComparison.Ordinal)
            && service.Contains("FormatMegabytes", StringComparison.Ordinal)
            && service.Contains("UpdateOperationGate.WaitAsync", StringComparison.Ordinal)
            && service.Contains("_installerScheduled", StringComparison.Ordinal)
            && service.Contains("Guid.NewGuid():N", StringComparison.Ordinal)
            && service.Contains("await using (var installerStream = File.OpenRead(partialPath))", StringComparison.Ordinal)
            && service.IndexOf("await using (var installerStream = File.OpenRead(partialPath))", StringComparison.Ordinal)
                < service.IndexOf("File.Move(partialPath, installerPath", StringComparison.Ordinal)
            && service.Contains("Process.Start(new ProcessStartInfo", StringComparison.Ordinal)
            && service.Contains("new UpdateManager(UpdateSourceUrl)", StringComparison.Ordinal)
            && service.Contains("CheckForUpdatesAsync", StringComparison.Ordinal)
            && service.Contains("DownloadUpdatesAsync", StringComparison.Ordinal)
            && service.Contains("ApplyUpdatesAndRestart", StringComparison.Ordinal)
            && service.Contains("Atualização disponível", StringComparison.Ordinal)
            && service.Contains("new UpdatePromptWindow", StringComparison.Ordinal)
            && service.Contains("AppNotificationCenter.Publish", StringComparison.Ordinal)
            && service.Contains("instalação automática está desativada", StringComparison.Ordinal)
            && service.Contains("adiada pelo usuário", StringComparison.Ordinal),
            "serviço de update deve priorizar WiX validado, avisar com o toggle desligado e manter compatibilidade Velopack");
        // The progress bindings are declared OneWay, and the view model must raise
        // UpdateInstallerReady, which the main window handles according to the startup rule above.
        Assert(mainView.Contains("Content=\"Verificar\"", StringComparison.Ordinal)
            && mainView.Contains("Command=\"{Binding CheckForUpdatesCommand}\"", StringComparison.Ordinal)
            && mainView.Contains("Visibility=\"{Binding UpdateProgressVisibility, Mode=OneWay}\"", StringComparison.Ordinal)
            && mainView.Contains("Value=\"{Binding UpdateProgressPercent, Mode=OneWay}\"", StringComparison.Ordinal)
            && mainView.Contains("IsIndeterminate=\"{Binding IsUpdateProgressIndeterminate, Mode=OneWay}\"", StringComparison.Ordinal)
            && mainView.Contains("O CloneMaster+ fechará sozinho", StringComparison.Ordinal)
            && viewModel.Contains("CheckForUpdatesManuallyAsync", StringComparison.Ordinal)
            && viewModel.Contains("CheckForUpdatesOnStartupAsync", StringComparison.Ordinal)
            && viewModel.Contains("UpdateInstallerReady?.Invoke", StringComparison.Ordinal)
            && viewModel.Contains("UpdateCheckStatus", StringComparison.Ordinal),
            "Configurações deve oferecer atualização WiX com etapa e progresso visíveis");
        // An explicit OneWay binding keeps WPF from writing back into Version, which the message
        // calls read-only; properties such as TextBox.Text default to TwoWay and would attempt it.
        Assert(updateWindow.Contains("{Binding Version, Mode=OneWay}", StringComparison.Ordinal),
            "janela de atualização não pode tentar gravar a versão no objeto somente leitura");
        // Both installer sources must carry this exact four-part version, so a release bump has to
        // change them together with this literal and the version literals further down.
        Assert(wixBundle.Contains("Version=\"13.120.0.0\"", StringComparison.Ordinal)
            && wixProduct.Contains("Version=\"13.120.0.0\"", StringComparison.Ordinal),
            "bundle e MSI WiX devem usar a mesma versão da aplicação");
        // The &gt; and &lt; are XML escapes inside the .wxs condition, so the bundle accepts ADK
        // tools from 10.0.26100.2454 up to, but not including, 10.0.26101.0.
        Assert(wixBundle.Contains("AdkToolsVersion &gt;= v10.0.26100.2454", StringComparison.Ordinal)
            && wixBundle.Contains("DefaultAdkToolsVersion &gt;= v10.0.26100.2454", StringComparison.Ordinal)
            && wixBundle.Contains("AdkToolsVersion &lt; v10.0.26101.0", StringComparison.Ordinal),
            "a atualização deve reutilizar o ADK x64 26100.2454 existente, sem forçar reinstalação nem aceitar outra base");
        // The installer window is checked for three literal colours: a light background, a white
        // first gradient stop and near-black text.
        Assert(wixUi.Contains("Background=\"#F8FAFF\"", StringComparison.Ordinal)
            && wixUi.Contains("<GradientStop Color=\"#FFFFFF\" Offset=\"0\" />", StringComparison.Ordinal)
            && wixUi.Contains("Foreground=\"#111827\"", StringComparison.Ordinal),
            "instalador deve usar superfícies claras e textos escuros");
        // The public page is compared with the version in the committed manifest after conversion
        // to display form, so publishing a new manifest also requires updating the page's version
        // text and download file name.
        var manifestDisplayVersion = ProductVersion.ToDisplay(AutoUpdateService.ParseWixManifest(
            File.ReadAllText(FindRepositoryFile(Path.Combine("Releases", "wix-release.json")))).Version);
        Assert(siteManifest.Contains("CloneMaster+ " + manifestDisplayVersion, StringComparison.Ordinal)
            && siteManifest.Contains("GallaRiaPlus-" + manifestDisplayVersion + ".exe", StringComparison.Ordinal)
            && !siteManifest.Contains("WixBurn", StringComparison.Ordinal)
            && !siteManifest.Contains("GallaRiaPlus-12.0.5.exe", StringComparison.Ordinal),
            "site público deve anunciar a versão atual sem expor o nome da tecnologia do instalador");
        // An inline manifest with a lowercase 64-character digest and a shared-link URL must
        // parse, and the expected digest is the same string in uppercase, so the parser is
        // required to normalise case.
        var parsed = AutoUpdateService.ParseWixManifest(
            "{\n  \"version\": \"12.0.13\",\n  \"url\": \"https://www.dropbox.com/scl/fi/example/GallaRiaPlus-12.0.13.exe?rlkey=example&dl=1\",\n  \"sha256\": \"" +
            new string('a', 64) + "\",\n  \"size\": 123456\n}");
        // Comparison works per component: 12.0.13 is newer than 11.0.12 and 12.0.11, while against
        // 12.0.13 itself the result is false, so the installed release is not offered again.
        Assert(parsed.Version == "12.0.13"
            && parsed.Sha256 == new string('A', 64)
            && AutoUpdateService.IsNewerVersion(parsed.Version, new Version(11, 0, 12))
            && AutoUpdateService.IsNewerVersion(parsed.Version, new Version(12, 0, 11))
            && !AutoUpdateService.IsNewerVersion(parsed.Version, new Version(12, 0, 13)),
            "parser WiX deve validar o manifesto e comparar versões corretamente");
        var shortManifest = AutoUpdateService.ParseWixManifest(
            "{\"version\":\"13.2\",\"url\":\"https://lorvimex.com.br/updates/GallaRiaPlus-13.2.exe\"," +
            "\"sha256\":\"" + new string('a', 64) + "\",\"size\":123456}");
        Assert(AutoUpdateService.IsNewerVersion(shortManifest.Version, new Version(13, 0))
            && AutoUpdateService.IsNewerVersion(shortManifest.Version, new Version(13, 0, 0, 0))
            && !AutoUpdateService.IsNewerVersion(shortManifest.Version, new Version(13, 2, 0, 0)),
            "13.0 deve reconhecer 13.2 como atualização, sem oferecer novamente na própria 13.2");
        Assert(AutoUpdateService.IsNewerVersion("13.40", new Version(13, 0))
            && AutoUpdateService.IsNewerVersion("13.40", new Version(13, 2))
            && AutoUpdateService.IsNewerVersion("13.40", new Version(13, 3))
            && !AutoUpdateService.IsNewerVersion("13.40", new Version(13, 40, 0, 0)),
            "13.0, 13.2 e 13.3 devem reconhecer a 13.40 sem repetir a atualização na própria 13.40");
        Assert(AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 0, 0, 0))
            && AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 40, 0, 0))
            && AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 50, 0, 0))
            && AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 60, 0, 0))
            && AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 70, 0, 0))
            && AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 80, 0, 0))
            && AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 90, 0, 0))
            && AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 100, 0, 0))
            && AutoUpdateService.IsNewerVersion("13.120.0", new Version(13, 110, 0, 0))
            && !AutoUpdateService.IsNewerVersion("13.120.0", Version.Parse("13.120.0.0"))
            && ProductVersion.ToDisplay("13.50.0.0") == "13.5"
            && ProductVersion.ToDisplay("13.50.1.0") == "13.5.1"
            && ProductVersion.ToDisplay("13.60.0.0") == "13.6"
            && ProductVersion.ToDisplay("13.60.1.0") == "13.6.1"
            && ProductVersion.ToDisplay("13.70.0.0") == "13.7"
            && ProductVersion.ToDisplay("13.80.0.0") == "13.8"
            && ProductVersion.ToDisplay("13.90.0.0") == "13.9"
            && ProductVersion.ToDisplay("13.100.0.0") == "13.10"
            && ProductVersion.ToDisplay("13.110.0.0") == "13.11"
            && ProductVersion.ToDisplay("13.120.0.0") == "13.12"
            && ProductVersion.ToDisplay("13.40") == "13.40",
            "a versão atual deve atualizar as versões anteriores, sem repetir a atualização e preservando rótulos antigos");
        // A URL on the accepted host whose file name uses the older WixBurn naming must still
        // parse, so manifests that point to earlier installers stay readable.
        Assert(AutoUpdateService.ParseWixManifest(
                "{\n  \"version\": \"12.0.3\",\n  \"url\": \"https://lorvimex.com.br/updates/GallaRiaPlus-WixBurn-12.0.3.exe\",\n  \"sha256\": \"" +
                new string('a', 64) + "\",\n  \"size\": 123456\n}").Version == "12.0.3",
            "atualizador WiX deve preservar compatibilidade com instaladores oficiais antigos");
        // The flag turns on only when the parser throws InvalidDataException for a URL outside the
        // accepted hosts; any other exception escapes the method, and a parse that succeeds leaves
        // the flag false so the assertion fails.
        var rejected = false;
        try
        {
            AutoUpdateService.ParseWixManifest(
                "{\"version\":\"99.0.0\",\"url\":\"https://example.com/setup.exe\",\"sha256\":\"" +
                new string('a', 64) + "\",\"size\":1}");
        }
        catch (InvalidDataException) { rejected = true; }
        Assert(rejected, "atualizador WiX deve rejeitar instaladores fora do servidor oficial");
        // The publish script must upload in session chunks (start, append, finish), get access
        // from a refresh token kept under DPAPI, create a shared link, and guard its destination
        // path against the Equipment-Test area.
        Assert(dropboxPublish.Contains("/CloneMasterPlus/updates", StringComparison.Ordinal)
            && dropboxPublish.Contains("Assert-IsolatedDropboxPath", StringComparison.Ordinal)
            && dropboxPublish.Contains("Equipment-Test", StringComparison.Ordinal)
            && dropboxPublish.Contains("files/upload_session/start", StringComparison.Ordinal)
            && dropboxPublish.Contains("AllowEmptyCollection", StringComparison.Ordinal)
            && dropboxPublish.Contains("files/upload_session/append_v2", StringComparison.Ordinal)
            && dropboxPublish.Contains("files/upload_session/finish", StringComparison.Ordinal)
            && dropboxPublish.Contains("DROPBOX_REFRESH_TOKEN", StringComparison.Ordinal)
            && dropboxPublish.Contains("ProtectedData]::Unprotect", StringComparison.Ordinal)
            && dropboxPublish.Contains("sharing/create_shared_link_with_settings", StringComparison.Ordinal),
            "publicação Dropbox deve usar upload fragmentado, refresh token e isolamento do Equipment-Test");
        // Credentials must arrive on standard input and be protected by DPAPI in CurrentUser
        // scope, so only the same Windows user can unprotect them; the negative check forbids
        // echoing the JSON to the console.
        Assert(dropboxCredentials.Contains("[Console]::In.ReadToEnd()", StringComparison.Ordinal)
            && dropboxCredentials.Contains("ProtectedData]::Protect", StringComparison.Ordinal)
            && dropboxCredentials.Contains("DataProtectionScope]::CurrentUser", StringComparison.Ordinal)
            && !dropboxCredentials.Contains("Write-Host $json", StringComparison.Ordinal),
            "credencial Dropbox deve entrar por stdin e ser protegida por DPAPI fora do repositório");
        // The deploy script must build the per-channel feed name, dump the merged JSON and log the
        // published files, so the remote release feed is merged with its existing entries rather
        // than replaced.
        Assert(deploy.Contains("releases.${channel}.json", StringComparison.Ordinal)
            && deploy.Contains("remote_dir", StringComparison.Ordinal)
            && deploy.Contains("json.dump(merged", StringComparison.Ordinal)
            && deploy.Contains("Published Velopack release files", StringComparison.Ordinal),
            "script de deploy deve preservar e mesclar o feed remoto");
        return Task.CompletedTask;
    }
}
