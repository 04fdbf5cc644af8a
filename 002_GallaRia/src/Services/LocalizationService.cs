/*
 * Translates user-interface text between Brazilian Portuguese and US English by matching whole
 * phrases from one bilingual table, and pushes those translations into live WPF elements. Two
 * regular expressions are built once from that table, longest phrase first, one per direction:
 * Translate rewrites Portuguese to English, and a private reverse pass rewrites English back.
 * Loaded-event class handlers and explicit tree walks hand each text-bearing element to
 * AttachAndApply, which hooks property-change notification so later value changes are translated
 * too. Per-element state in attached properties remembers the Portuguese source of each translated
 * value, so switching back can restore it exactly. SetLanguage changes the process culture, raises
 * LanguageChanged and re-walks every window of the running application, so it belongs on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace GallaRia.Services;

/// <summary>
/// All state here is static and shared across the process: the current language, the compiled
/// patterns and the hook flags. None of it is guarded by locks.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Culture name used as the starting language and as the fallback for any input
    /// NormalizeLanguage does not recognise.
    /// </summary>
    public const string PortugueseBrazil = "pt-BR";
    /// <summary>
    /// The only value that makes IsEnglish true; NormalizeLanguage maps both this name and the bare
    /// "en" to it.
    /// </summary>
    public const string EnglishUnitedStates = "en-US";

    /// <summary>
    /// Languages exposed through SupportedLanguages, each pairing a culture constant with that
    /// language's own name; callers see them in this array order.
    /// </summary>
    private static readonly LanguageOption[] Languages =
    {
        new(PortugueseBrazil, "Português (Brasil)"),
        new(EnglishUnitedStates, "English (United States)")
    };

    /// <summary>
    /// Bilingual phrase table, Portuguese first and English second. Entries are matched as whole
    /// phrases rather than single words, so text translates only where it or its pieces appear
    /// here. Order matters only for ties: the sorts below are stable, so among pairs of equal
    /// length the earlier entry wins the lookup. "Cancelado" appears twice, and the pair giving
    /// "Canceled" comes before the one giving "Cancelled", so "Canceled" is what appears. Pairs
    /// whose two sides are identical, such as "Layout", leave the text unchanged in English mode
    /// and are left out of the reverse pattern.
    /// </summary>
    private static readonly (string Portuguese, string English)[] Phrases =
    {
        ("Inicializando módulos...", "Initializing modules..."),
        ("Feito por", "Made by"),
        ("Todos os dados dos destinos selecionados serão substituídos.", "All data on the selected targets will be replaced."),
        ("Todos os dados do disco de destino serão substituídos.", "All data on the target disk will be replaced."),
        ("Cada alteração é salva automaticamente.", "Every change is saved automatically."),
        ("Confira a imagem e os discos. Esta operação não poderá ser desfeita.", "Check the image and disks. This operation cannot be undone."),
        ("Selecione entre 1 e 4 destinos.", "Select between 1 and 4 targets."),
        ("Pastas de rede", "Network folders"), ("Pasta de rede", "Network folder"),
        ("Caminho: \\\\servidor\\pasta", "Path: \\\\server\\share"), ("Caminho", "Path"),
        ("Usuário (opcional; DOMÍNIO\\usuário)", "User (optional; DOMAIN\\user)"), ("Usuário (opcional)", "User (optional)"),
        ("Senha (opcional; não é salva)", "Password (optional; not saved)"), ("Senha (opcional)", "Password (optional)"),
        ("Conectar pasta", "Connect folder"), ("Conecte uma pasta SMB para abrir imagens remotas.", "Connect an SMB folder to open remote images."),
        ("Informe um caminho como \\\\servidor\\pasta.", "Enter a path like \\\\server\\share."),
        ("Conectando a", "Connecting to"), ("Conectado a", "Connected to"), ("Falha ao conectar", "Connection failed"),
        ("A conexão foi criada, mas a pasta não está acessível.", "The connection was established, but the folder is unavailable."),
        ("Não foi possível", "Could not"), ("não foi possível", "could not"),
        ("Restauração de imagem concluída", "Disk image restore completed"), ("Clonagem concluída", "Clone completed"), ("Backup concluído", "Backup completed"),
        ("Verificar dados ao concluir", "Verify data when finished"), ("Parar fila em caso de erro", "Stop queue on error"),
        ("Confirmar antes de restaurar", "Confirm before restoring"), ("Evita restaurações acidentais", "Prevents accidental restores"),
        ("Iniciar com o sistema", "Start with Windows"), ("Abre ao ligar o computador", "Opens when the computer starts"),
        ("Atualização automática", "Automatic updates"), ("Atualização", "Update"), ("Automática", "Automatic"),
        ("Verificar atualizações", "Check for updates"), ("Atualizar discos", "Refresh disks"),
        ("Preferências gerais", "General preferences"), ("Aparência e temas", "Appearance and themes"),
        ("Clique em um visual para aplicar agora", "Click a theme to apply it now"),
        ("Modo Escuro", "Dark Mode"), ("Modo Claro", "Light Mode"),
        ("Destino padrão", "Default destination"),
        ("Pasta de backup", "Backup folder"), ("Alterar pasta", "Change folder"), ("Resumo do sistema", "System summary"),
        ("Imagens armazenadas", "Stored images"), ("Espaço utilizado", "Space used"), ("Configurações", "Settings"), ("CONFIGURAÇÕES", "SETTINGS"), ("Ferramentas", "Tools"), ("FERRAMENTAS", "TOOLS"),
        ("Histórico", "History"), ("HISTÓRICO", "HISTORY"), ("Central de recuperação", "Recovery center"),
        ("Visão geral dos seus backups e pontos de restauração.", "Overview of your backups and restore points."),
        ("backups protegidos", "protected backups"),
        ("Todos os seus dados seguros\ne prontos para restaurar.", "All your data is safe\nand ready to restore."),
        ("Criar novo backup", "Create new backup"),
        ("Armazenamento protegido", "Protected storage"), ("Última sincronização", "Last synchronization"), ("Todos os backups", "All backups"), ("Sincronizados", "Synced"), ("Arquivos ausentes", "Missing files"), ("Indisponíveis", "Unavailable"),
        ("Hoje", "Today"), ("Ontem", "Yesterday"), ("Usado", "Used"),
        ("Backup automático", "Automatic backup"), ("Disco de contingência", "Contingency disk"),
        ("Voltar aos modos de backup", "Back to backup modes"), ("Escolha como deseja proteger seus dados.", "Choose how you want to protect your data."),
        ("Escolha entre uma imagem criada agora, backups recorrentes ou um disco de contingência atualizado periodicamente.", "Choose between an image created now, recurring backups, or a contingency disk updated periodically."),
        ("CENTRAL DE BACKUP", "BACKUP CENTER"), ("IMAGEM ÚNICA", "SINGLE IMAGE"),
        ("Crie agora uma imagem completa do disco usando o modo tradicional do CloneMaster+.", "Create a complete disk image now using the traditional CloneMaster+ mode."),
        ("BACKUP AGENDADO", "SCHEDULED BACKUP"), ("Salve uma nova imagem automaticamente a cada intervalo de minutos, horas ou dias.", "Automatically save a new image at an interval of minutes, hours, or days."),
        ("ESPELHAMENTO AGENDADO", "SCHEDULED MIRROR"), ("Atualize periodicamente um disco de contingência inicializável. Não é RAID em tempo real.", "Periodically update a bootable contingency disk. This is not real-time RAID."),
        ("ROTINAS CONFIGURADAS", "CONFIGURED ROUTINES"), ("ROTINAS AUTOMÁTICAS", "AUTOMATED ROUTINES"),
        ("Cancele, reative ou apague backups e espelhamentos agendados.", "Cancel, reactivate, or delete scheduled backups and mirrors."),
        ("Cancelar ou apagar", "Cancel or delete"), ("Cancelar agendamento", "Cancel schedule"), ("Agendamento cancelado pelo usuário.", "Schedule canceled by the user."),
        ("Pausar tarefa", "Pause task"), ("Retomar tarefa", "Resume task"), ("Cancelar definitivamente", "Cancel permanently"),
        ("Apagar tarefa", "Delete task"), ("Pausado", "Paused"), ("Cancelado", "Canceled"), ("Não encontrado", "Not found"),
        ("Agendamento pausado pelo usuário.", "Schedule paused by the user."), ("Agendamento retomado pelo usuário.", "Schedule resumed by the user."),
        ("Agendamento cancelado definitivamente pelo usuário.", "Schedule permanently canceled by the user."),
        ("Execução automática cancelada", "Automatic execution canceled"),
        ("Reativar", "Reactivate"), ("Apagar", "Delete"), ("1 rotina automática", "1 automated routine"), ("rotinas automáticas", "automated routines"),
        ("Uma nova imagem completa é criada em cada execução e aparece no Histórico.", "A new complete image is created on every run and appears in History."),
        ("Nome da rotina", "Routine name"), ("Pasta das imagens", "Image folder"), ("Executar a cada", "Run every"), ("Atualizar a cada", "Update every"),
        ("Horário para intervalos em dias (HH:mm)", "Time for day-based intervals (HH:mm)"), ("Verificação de integridade ativada", "Integrity verification enabled"),
        ("Salvar e ativar agendamento", "Save and enable schedule"), ("Salvar e ativar espelhamento", "Save and enable mirror"),
        ("Atualiza um disco físico de contingência no intervalo escolhido. Cada execução apaga e recria o destino.", "Updates a physical contingency disk at the selected interval. Each run erases and recreates the target."),
        ("Disco principal (origem)", "Primary disk (source)"), ("Disco de contingência (destino)", "Contingency disk (target)"),
        ("Isto não é RAID nem cópia contínua. Mudanças feitas depois da última execução ainda não estarão no disco de contingência.", "This is not RAID or continuous replication. Changes made after the last run will not yet be on the contingency disk."),
        ("Entendo que o destino será apagado em todas as execuções", "I understand that the target will be erased on every run"),
        ("Crie imagens completas automaticamente no intervalo escolhido.", "Create complete images automatically at the selected interval."),
        ("No Windows PE, o Backup usa somente o modo Imagem única.", "In Windows PE, Backup only uses Single Image mode."),
        ("Escolha como o CloneMaster+ deve proteger este computador.", "Choose how CloneMaster+ should protect this computer."),
        ("Crie agora uma imagem completa de um disco. É o modo tradicional do CloneMaster+.", "Create a complete disk image now. This is the traditional CloneMaster+ mode."),
        ("A réplica é periódica e substitui todo o conteúdo do disco de contingência; não é RAID em tempo real.", "The mirror runs periodically and replaces all contents of the contingency disk; it is not real-time RAID."),
        ("Selecionar disco de origem", "Select source disk"), ("Selecionar disco de contingência", "Select contingency disk"),
        ("Minutos", "Minutes"), ("Horas", "Hours"), ("Dias", "Days"),
        ("A cada minuto", "Every minute"), ("A cada hora", "Every hour"), ("Todos os dias às", "Every day at"),
        ("A cada", "Every"), ("minutos", "minutes"), ("horas", "hours"), ("dias às", "days at"),
        ("Próxima execução calculada pelo Windows", "Next run calculated by Windows"), ("Próxima:", "Next:"),
        ("Agendado", "Scheduled"), ("Agendamento ativo no Windows.", "Schedule active in Windows."),
        ("Proteção ativa no Serviço Lorvimex.", "Protection active in Lorvimex Service."), ("SERVIÇO LORVIMEX AUTOMATION", "LORVIMEX AUTOMATION SERVICE"),
        ("Serviço Lorvimex ativo", "Lorvimex Service active"), ("Serviço Lorvimex parado", "Lorvimex Service stopped"),
        ("Serviço Lorvimex disponível na instalação", "Lorvimex Service available after installation"), ("Serviço Lorvimex indisponível", "Lorvimex Service unavailable"),
        ("Proteção automática em segundo plano, mesmo com o aplicativo fechado.", "Automatic background protection, even when the application is closed."),
        ("Inicie o serviço do Lorvimex para executar as rotinas automaticamente.", "Start Lorvimex Service to run routines automatically."),
        ("Nesta build de desenvolvimento, as rotinas usam o Agendador do Windows.", "In this development build, routines use Windows Task Scheduler."),
        ("A automação em segundo plano requer o Windows.", "Background automation requires Windows."), ("Verificando Serviço Lorvimex...", "Checking Lorvimex Service..."),
        ("Preparando a proteção automática.", "Preparing automatic protection."), ("Cancelar, reativar ou apagar", "Cancel, reactivate, or delete"),
        ("Backup agendado criado:", "Scheduled backup created:"), ("Espelhamento agendado criado:", "Scheduled mirror created:"),
        ("Agendamento", "Schedule"), ("cancelado.", "canceled."), ("reativado.", "reactivated."), ("removido.", "removed."),
        ("Aguardando a primeira execução.", "Waiting for the first run."), ("Em execução", "Running"), ("Localizando os discos agendados.", "Locating scheduled disks."),
        ("Backup agendado concluído", "Scheduled backup completed"), ("Backup agendado em breve", "Scheduled backup starting soon"),
        ("Espelhamento agendado em breve", "Scheduled mirror starting soon"), ("Espelhamento concluído", "Mirror completed"),
        ("Falha no backup agendado", "Scheduled backup failed"), ("Falha no espelhamento", "Mirror failed"),
        ("A rotina", "Routine"), ("iniciará agora. Origem:", "will start now. Source:"), ("iniciará em até 5 minutos. Origem:", "will start within 5 minutes. Source:"),
        ("terminou com sucesso.", "completed successfully."), ("não foi concluída.", "was not completed."),
        ("Imagem criada:", "Image created:"), ("Réplica atualizada no disco", "Mirror updated on disk"),
        ("Selecione onde as imagens automáticas serão salvas", "Select where automatic images will be saved"),
        ("O agendamento automático requer o Agendador de Tarefas do Windows.", "Automatic scheduling requires Windows Task Scheduler."),
        ("Não foi possível localizar o executável do CloneMaster+.", "Could not locate the CloneMaster+ executable."),
        ("O Windows não aceitou o agendamento:", "Windows did not accept the schedule:"),
        ("Não foi possível iniciar o Agendador de Tarefas.", "Could not start Windows Task Scheduler."),
        ("Informe um intervalo válido, maior que zero.", "Enter a valid interval greater than zero."),
        ("Selecione minutos, horas ou dias.", "Select minutes, hours, or days."),
        ("Informe o horário diário no formato HH:mm.", "Enter the daily time in HH:mm format."),
        ("Selecione o disco que será salvo nas imagens automáticas.", "Select the disk to save in automatic images."),
        ("Informe um nome para o backup agendado.", "Enter a name for the scheduled backup."),
        ("Informe um nome para o espelhamento agendado.", "Enter a name for the scheduled mirror."),
        ("Selecione os discos de origem e de contingência.", "Select the source and contingency disks."),
        ("O disco de contingência está protegido e não pode ser sobrescrito.", "The contingency disk is protected and cannot be overwritten."),
        ("Origem e contingência precisam ser discos diferentes.", "Source and contingency must be different disks."),
        ("O disco de contingência não possui espaço suficiente para os dados usados na origem.", "The contingency disk does not have enough space for the used source data."),
        ("Confirme que o disco de contingência poderá ser apagado em todas as execuções.", "Confirm that the contingency disk may be erased on every run."),
        ("A pasta do backup agendado não foi definida.", "The scheduled backup folder was not defined."),
        ("O destino agendado tornou-se um disco protegido. A réplica foi bloqueada.", "The scheduled target became a protected disk. The mirror was blocked."),
        ("Origem e destino da réplica apontam para o mesmo disco.", "Mirror source and target point to the same disk."),
        ("O disco de origem agendado não está conectado ou mudou de identidade.", "The scheduled source disk is not connected or its identity changed."),
        ("O disco de destino agendado não está conectado ou mudou de identidade.", "The scheduled target disk is not connected or its identity changed."),
        ("Mais de um disco corresponde à", "More than one disk matches the"),
        ("a execução foi bloqueada para evitar selecionar a mídia errada.", "execution was blocked to avoid selecting the wrong media."),
        ("agendado não está conectado ou mudou de identidade.", "scheduled disk is not connected or its identity changed."),
        ("Intervalo inválido", "Invalid interval"), ("Unidade de intervalo inválida.", "Invalid interval unit."),

        ("Escolher", "Choose"),
        ("Criar imagem", "Create image"), ("Imagem de disco", "Disk image"),
        ("Restaurar imagem", "Restore image"), ("Confirmar restauração", "Confirm restore"),
        ("Confirmar clonagem", "Confirm clone"), ("Opções avançadas", "Advanced options"),
        ("Preparando restauração", "Preparing restore"), ("Preparando clonagem", "Preparing clone"),
        ("Preparando backup", "Preparing backup"), ("Restaurando agora", "Restoring now"),
        ("Restaurando", "Restoring"), ("Preparando", "Preparing"), ("Lendo", "Reading"),
        ("Salvando", "Saving"), ("Finalizando", "Finalizing"),
        ("Preparando a imagem", "Preparing the image"), ("Salvando a imagem", "Saving the image"),
        ("Ajustando", "Adjusting"), ("Conferindo", "Checking"),
        ("Cancelando...", "Canceling..."), ("Processando", "Processing"), ("Clonando", "Cloning"),
        ("Verificando", "Verifying"), ("Carregando", "Loading"),
        ("Discos detectados", "Disks detected"), ("Discos atualizados", "Disks refreshed"),
        ("Disco de origem", "Source disk"), ("Disco de destino", "Target disk"),
        ("Espaço usado", "Used space"), ("Espaço livre", "Free space"), ("Capacidade", "Capacity"),
        ("Origem", "Source"), ("Destino", "Target"), ("Destinos", "Targets"), ("Execução", "Execution"),
        ("Layout", "Layout"), ("Verificação", "Verification"), ("Em paralelo", "In parallel"),
        ("Em sequência", "Sequentially"), ("Manter layout original", "Keep original layout"),
        ("Usar todo o disco", "Use entire disk"), ("Deixar espaço livre", "Leave free space"),
        ("Selecionar discos", "Select disks"), ("Selecione", "Select"), ("Nenhum disco", "No disk"),
        ("Disponível", "Available"), ("Protegido", "Protected"), ("Sistema principal", "Main system"),
        ("Disco do aplicativo", "Application disk"), ("Unidade de backup", "Backup drive"),
        ("Saudável", "Healthy"), ("Atenção", "Warning"), ("Crítico", "Critical"), ("Não disponível", "Unavailable"),
        ("Saúde", "Health"), ("Temperatura", "Temperature"), ("Segurança", "Security"),
        ("Versão", "Version"), ("Idioma", "Language"), ("Bem-vindo", "Welcome"), ("Ambiente", "Environment"), ("Mídia", "Media"),
        ("Criar", "Create"), ("Português do Brasil", "Brazilian Portuguese"),
        ("Nome da imagem", "Image name"), ("Escolher arquivo", "Choose file"), ("Escolher pasta", "Choose folder"),
        ("Procurar", "Browse"), ("Pesquisar", "Search"), ("Atualizar", "Refresh"),
        ("Servidor PXE - Lorvimex CloneMaster+", "PXE Server - Lorvimex CloneMaster+"),
        ("Inicie o ambiente de recuperação do Lorvimex pela rede. O programa prepara o WinPE, configura o servidor PXE e libera automaticamente o acesso para os computadores da LAN.", "Start the Lorvimex recovery environment over the network. The program prepares WinPE, configures the PXE server, and automatically enables access for computers on the LAN."),
        ("O serviço PXE está disponível na rede. Acompanhe abaixo os computadores que solicitaram a inicialização e o carregamento do WinPE.", "The PXE service is available on the network. Track the computers that requested startup and WinPE loading below."),
        ("Preparação automática · BIOS, UEFI e Secure Boot", "Automatic setup · BIOS, UEFI, and Secure Boot"), ("Tudo será configurado automaticamente ao iniciar", "Everything will be configured automatically when the service starts"),
        ("Preparando o ambiente de recuperação e configurando o serviço PXE. Aguarde alguns minutos.", "Preparing the recovery environment and configuring the PXE service. Please wait a few minutes."),
        ("Encerrando as conexões e removendo a configuração temporária de rede...", "Closing connections and removing the temporary network configuration..."),
        ("Operação cancelada. Nenhuma configuração incompleta será mantida.", "Operation canceled. No incomplete configuration will be kept."),
        ("Preparação automática", "Automatic setup"), ("Nenhuma interface de rede disponível", "No network interface is available"),
        ("Iniciando rede PXE do Lorvimex...", "Starting the Lorvimex PXE network..."), ("Serviço iniciado. Aguardando conexão...", "Service started. Waiting for a connection..."),
        ("WinPE carregado com sucesso", "WinPE loaded successfully"), ("Pedido de inicialização respondido", "Boot request answered"),
        ("Iniciar Serviço", "Start Service"), ("Abrir painel PXE", "Open PXE panel"),
        ("Iniciar serviço PXE", "Start PXE service"), ("Pausar serviço PXE", "Pause PXE service"), ("Retomar serviço PXE", "Resume PXE service"), ("Fechar e parar PXE", "Stop PXE and close"),
        ("Servidor PXE pausado.", "PXE server paused."), ("Pausando serviço PXE", "Pausing PXE service"), ("Retomando serviço PXE", "Resuming PXE service"),
        ("A configuração atual será mantida para retomar o serviço.", "The current configuration will be kept for resuming the service."),
        ("Iniciando o serviço com o WinPE já preparado.", "Starting the service using the prepared WinPE environment."),
        ("A rede do PXE mudou. Pare o servidor e inicie novamente para reconfigurá-lo.", "The PXE network has changed. Stop the server and start it again to reconfigure it."),
        ("Parar Serviço", "Stop Service"),
        ("Parando serviço PXE", "Stopping PXE service"), ("Criando WinPE", "Creating WinPE"), ("Ajuda do Lorvimex PXE Boot", "Lorvimex PXE Boot Help"),
        ("Clique em Iniciar Serviço e ative o boot pela rede no computador cliente. O Lorvimex configura automaticamente o DHCP isolado, o TFTP, o HTTP e o WinPE. O boot PXE inicial usa uma conexão de rede cabeada.", "Click Start Service and enable network boot on the client computer. Lorvimex automatically configures isolated DHCP, TFTP, HTTP, and WinPE. Initial PXE boot uses a wired network connection."),
        ("HTTP acelerado", "accelerated HTTP"), ("ProxyDHCP automático", "automatic ProxyDHCP"),
        ("Servidor", "Server"), ("DHCP Lorvimex: endereço reservado", "Lorvimex DHCP: address reserved"), ("ProxyDHCP: boot anunciado", "ProxyDHCP: boot announced"),
        ("iPXE: iniciando WinPE por HTTP", "iPXE: starting WinPE over HTTP"), ("WinPE conectado", "WinPE connected"),
        ("Nenhuma interface IPv4 ativa foi encontrada.", "No active IPv4 interface was found."),
        ("O serviço PXE próprio do Lorvimex não está instalado. Atualize pelo instalador completo.", "The Lorvimex PXE service is not installed. Update using the full installer."),
        ("Abra o CloneMaster+ como administrador para controlar o servidor PXE.", "Open CloneMaster+ as administrator to control the PXE server."),
        ("Ajuda", "Help"),
        ("RECOMENDADO", "RECOMMENDED"),
        ("Concluir", "Done"), ("Continuar", "Continue"), ("Começar agora", "Start now"), ("Cancelar", "Cancel"),
        ("Voltar", "Back"), ("Fechar", "Close"),
        ("Excluir permanentemente", "Delete permanently"), ("Excluir", "Delete"), ("Removido", "Removed"), ("Falhou", "Failed"),
        ("Concluído", "Completed"), ("Cancelado", "Cancelled"), ("Aguardando na fila", "Waiting in queue"), ("Fila interrompida", "Queue stopped"),
        ("Último resultado", "Last result"), ("Restauração concluída com sucesso.", "Restore completed successfully."),
        ("Restauração cancelada pelo usuário.", "Restore cancelled by the user."),
        ("Sim, cancelar", "Yes, cancel"), ("Entrar com outra conta", "Sign in with another account"),
        ("Criar conta", "Create account"), ("Entrar", "Sign in"), ("Senha", "Password"), ("Confirmar senha", "Confirm password"),
        ("Recuperar senha", "Recover password"), ("Esqueci minha senha", "Forgot my password"), ("Enviar código", "Send code"), ("Nova senha", "New password"), ("Editar perfil", "Edit profile"),
        ("Redefinir senha", "Reset password"), ("Informe o e-mail da conta.", "Enter the account email."),
        ("Tempo de licença", "License time"), ("Licença expirada", "License expired"), ("Licença vitalícia", "Lifetime license"),
        ("Licença vitalícia do proprietário ativa.", "Owner lifetime license is active."),
        ("Mídia vitalícia autorizada", "Lifetime media authorized"),
        ("A autorização vitalícia do proprietário está válida e vinculada ao dispositivo original.", "The owner's lifetime authorization is valid and bound to the original device."),
        ("Licença vitalícia · nenhuma atualização de licença necessária.", "Lifetime license · no license refresh required."),
        ("Esta mídia permanece autorizada sem renovação; a identidade física e o UID continuam protegidos.", "This media remains authorized without renewal; its physical identity and UID remain protected."),
        ("Acesso vitalício do proprietário ativado neste equipamento.", "Owner lifetime access was activated on this computer."),
        ("Conta proprietária autenticada. Licença vitalícia ativa.", "Owner account authenticated. Lifetime license active."),
        ("Licença vitalícia do proprietário restaurada com segurança.", "Owner lifetime license was securely restored."),
        ("Solicitar licença", "Request license"), ("Verificar e atualizar licença", "Check and update license"),
        ("Criar pendrive bootável", "Create bootable USB drive"), ("PREPARAR DISCO", "PREPARE DISK"),
        ("CRIAÇÃO DE PENDRIVE", "USB DRIVE CREATION"), ("SMART DO HD", "DRIVE SMART"),
        ("Ver saúde, temperatura", "View disk health and temperature"), ("Formatar, limpar ou zerar", "Format, clean or wipe"),
        ("Testar pendrives ou discos", "Test USB drives or disks"),
        ("O WinPE não usa login. A autorização é emitida pelo CloneMaster instalado no momento da criação ou atualização desta mídia.", "WinPE does not use sign-in. Authorization is issued by the installed CloneMaster when this media is created or updated."),
        ("Tecnologia: C# com WPF em .NET 9. O aplicativo cuida de backups, restaurações, clonagens e verificações com etapas claras e proteção para os discos do sistema.", "Technology: C# with WPF on .NET 9. The application handles backups, restores, cloning, and verification with clear steps and system-disk protection."),
        ("O criador usa copype, MakeWinPEMedia e bootsect oficiais para gerar boot UEFI e Legacy. Se não estiverem instalados, o app avisa sem travar.", "The creator uses the official copype, MakeWinPEMedia, and bootsect tools to generate UEFI and Legacy boot media. If they are missing, the app reports it without freezing."),
        ("Atualiza o sistema e o aplicativo somente na partição BRUDWINPE. A partição BRUDBACKUPS não é formatada nem apagada.", "Updates the system and application only on the BRUDWINPE partition. The BRUDBACKUPS partition is not formatted or erased."),
        ("Esta ação remove todas as partições do disco selecionado. O disco do sistema e o disco onde o aplicativo está rodando são bloqueados automaticamente.", "This action removes every partition from the selected disk. The system disk and the disk running the application are blocked automatically."),
        ("O arquivo será excluído permanentemente. Para manter uma cópia, cancele e faça um backup antes.", "The file will be permanently deleted. To keep a copy, cancel and make a backup first."),
        ("Discos protegidos só podem ser usados como origem. Eles não entram como destino de clonagem ou restauração.", "Protected disks can only be used as a source. They are never offered as cloning or restore targets."),
        ("Ajuste o dimensionamento, a validação e o comportamento da fila sem alterar o layout da tela.", "Adjust sizing, verification, and queue behavior without changing the screen layout."),
        ("Seu acesso ao Lorvimex CloneMaster+ já está ativo. Use este período para proteger, clonar e restaurar seus discos com segurança.", "Your Lorvimex CloneMaster+ access is active. Use this period to safely protect, clone, and restore your disks."),
        ("O assistente monta uma mídia de recuperação para executar o CloneMaster+ fora do Windows instalado.", "The wizard builds recovery media that runs CloneMaster+ outside the installed Windows system."),
        ("Abre o pendrive ou SSD externo no QEMU para validar se a mídia inicia. O teste usa snapshot temporário e descarta todas as alterações ao fechar.", "Opens the USB drive or external SSD in QEMU to validate that the media boots. The test uses a temporary snapshot and discards all changes when closed."),
        ("Personalize o Lorvimex - CloneMaster+ 13.12. Cada alteração é salva automaticamente.", "Customize Lorvimex - CloneMaster+ 13.12. Every change is saved automatically."),
        ("Escolha uma imagem e selecione os discos de destino para restaurar com segurança.", "Choose an image and select the target disks for a safe restore."),
        ("Acesse utilitários para diagnóstico, preparação de discos, criação de pendrive bootável e testes em QEMU.", "Access utilities for diagnostics, disk preparation, bootable USB creation, and QEMU testing."),
        ("No WinPE ficam disponíveis apenas SMART do HD e Preparar HD. Configurações, criação de pendrive e QEMU permanecem ocultos.", "In WinPE, only Drive SMART and Prepare Disk are available. Settings, USB creation, and QEMU remain hidden."),
        ("Ver saúde, temperatura\ne atributos do disco.", "View disk health, temperature,\nand attributes."), ("Formatar, limpar ou zerar\nHD/SSD com segurança.", "Format, clean, or wipe\nHDD/SSD safely."),
        ("Criar pendrive bootável\ndo CloneMaster+.", "Create a bootable CloneMaster+\nUSB drive."), ("Testar pendrives ou discos\nem máquina virtual.", "Test USB drives or disks\nin a virtual machine."),
        ("Escolha até 4 discos; eles serão processados um por vez, na ordem exibida.", "Choose up to 4 disks; they will be processed one at a time in the displayed order."),
        ("Escolha até 4 discos para receber a imagem simultaneamente.", "Choose up to 4 disks to receive the image simultaneously."),
        ("Os destinos serão restaurados simultaneamente.", "The targets will be restored simultaneously."),
        ("Os destinos serão restaurados em sequência.", "The targets will be restored sequentially."),
        ("Nenhuma imagem selecionada", "No image selected"), ("1. Selecionar backup", "1. Select backup"), ("2. Selecionar destino(s)", "2. Select target(s)"),
        ("Pronto para restaurar", "Ready to restore"), ("Iniciar Restauração", "Start Restore"),
        ("SMART: indisponível", "SMART: unavailable"), ("SMART indisponível", "SMART unavailable"),
        ("Indisponível", "Unavailable"), ("de 4 discos", "of 4 disks"),
        ("Tamanho", "Size"), ("Origem não definida", "Source not defined"), ("Destino não definido", "Target not defined"),
        ("Verificar ao concluir", "Verify when finished"), ("Confere toda a imagem depois de criar. Mais seguro, mas leva mais tempo.", "Verifies the entire image after creation. Safer, but takes longer."),
        ("Conferência final desativada. O backup termina mais rápido.", "Final verification is disabled. The backup finishes faster."),
        ("Relê o destino inteiro ao final e compara o SHA-256. Mais seguro, mas pode quase dobrar o tempo.", "Reads the entire target again and compares SHA-256. Safer, but can nearly double the time."),
        ("Modo rápido ativo. A clonagem termina após gravar e finalizar o layout do destino.", "Fast mode is active. Cloning finishes after writing and finalizing the target layout."),
        ("Checagem final desativada. A restauração termina assim que a gravação concluir.", "Final verification is disabled. Restore finishes as soon as writing completes."),
        ("O disco de destino não possui espaço suficiente para os ", "The target disk does not have enough space for the "), (" utilizados na origem.", " used on the source."),
        ("Usado:", "Used:"), ("Pronto", "Ready"),
        ("Este é o segundo pedido de confirmação. A cópia será interrompida e o destino poderá ficar incompleto.", "This is the second confirmation request. Copying will stop and the target may be left incomplete."),
        ("Você pode gerenciar sua conta e renovar a licença quando quiser pela área do cliente.", "You can manage your account and renew the license at any time in the customer portal."),
        ("Use um pendrive ou SSD externo USB. O disco selecionado será apagado.", "Use a USB drive or external USB SSD. The selected disk will be erased."),
        ("O app será copiado para a mídia e iniciado pelo startnet.cmd após o wpeinit.", "The app will be copied to the media and started by startnet.cmd after wpeinit."),
        ("Ative somente origem para bloquear o disco como destino de clonagem e restauração.", "Enable source-only protection to block the disk as a cloning and restore target."),
        ("Selecione a origem e o destino para criar uma imagem de segurança.", "Select the source and destination to create a safety image."),
        ("Defina origem e destino para duplicar seus dados com segurança.", "Set the source and target to safely duplicate your data."),
        ("Ferramentas avançadas para manutenção, diagnóstico e recuperação do sistema.", "Advanced tools for system maintenance, diagnostics, and recovery."),
        ("Confira com calma: a criação da mídia remove todas as partições do dispositivo.", "Check carefully: creating the media removes every partition from the device."),
        ("Para continuar usando o Lorvimex CloneMaster, reative sua licença.", "Reactivate your license to continue using Lorvimex CloneMaster."),
        ("Ideal para clonar ou restaurar discos com menos interferência do sistema em uso.", "Ideal for cloning or restoring disks with less interference from the running system."),
        ("Requer qemu-system-x86_64.exe instalado. Discos internos ou protegidos são bloqueados.", "Requires qemu-system-x86_64.exe. Internal or protected disks are blocked."),
        ("Conecte um disco compatível e tente detectar novamente.", "Connect a compatible disk and try detecting it again."),
        ("O CloneMaster+ fechará sozinho e o instalador aparecerá em seguida.", "CloneMaster+ will close automatically and the installer will appear next."),
        ("Essa ação remove o item do histórico e apaga o arquivo da imagem do disco.", "This action removes the history item and deletes the disk-image file."),
        ("Reserva uma área não alocada no final do disco.", "Reserves an unallocated area at the end of the disk."),
        ("Expande as partições para ocupar todo o disco.", "Expands partitions to use the entire disk."),
        ("Mantém o tamanho original das partições.", "Keeps the original partition sizes."),
        ("Escolha como as partições serão ajustadas no disco de destino.", "Choose how partitions will be adjusted on the target disk."),
        ("Criação segura: discos do sistema ou protegidos são bloqueados antes de qualquer operação.", "Safe creation: system or protected disks are blocked before any operation."),
        ("Parabéns — seus 7 dias grátis começaram agora!", "Congratulations — your 7-day free trial starts now!"),
        ("Entre para validar sua licença e começar com segurança.", "Sign in to validate your license and get started safely."),
        ("Enviaremos um código para o e-mail informado.", "We will send a code to the provided email address."),
        ("Veja os pontos de restauração e backups disponíveis.", "View available restore points and backups."),
        ("No Restaurar, marca até 4 discos válidos conectados.", "On Restore, selects up to four valid connected disks."),
        ("O mesmo disco não pode ser usado como origem e destino.", "The same disk cannot be used as both source and target."),
        ("Mídias licenciadas e tempo das imagens", "Licensed media and image times"),
        ("Clone, backup e restauração dentro do WinPE", "Clone, backup, and restore inside WinPE"),
        ("Autentica usuário, máquina e mídia por mais 7 dias sem alterar os UIDs.", "Authenticates the user, computer, and media for another seven days without changing UIDs."),
        ("Destino USB selecionado · a criação substituirá o conteúdo desta mídia", "USB target selected · creation will replace this media's contents"),
        ("Nome usado no arquivo e no histórico do backup", "Name used for the file and backup history"),
        ("Verificar integridade ao concluir o backup", "Verify integrity after completing the backup"), ("Selecionar destinos automaticamente", "Select targets automatically"), ("Proteção de escrita será removida ao restaurar", "Write protection will be removed during restore"),
        ("Expandindo o Windows para usar todo o destino", "Expanding Windows to use the entire target"), ("Ajustando o Windows e reservando espaço livre", "Adjusting Windows and reserving free space"), ("Restaurando discos em paralelo", "Restoring disks in parallel"), ("Verificando discos restaurados", "Verifying restored disks"), ("discos concluídos", "disks completed"), ("discos ativos", "active disks"), ("em teste final", "in final verification"),
        ("Restauração finalizada", "Restore finished"), ("concluído(s)", "completed"), ("removido(s)", "removed"), ("falha(s)", "failure(s)"), ("não executado(s)", "not run"),
        ("A imagem foi aplicada, mas o estado final do disco", "The image was applied, but the final state of disk"),
        ("não pôde ser confirmado", "could not be confirmed"), (" e ", " and "),
        ("A operação foi encerrada com segurança.", "The operation was stopped safely."), ("Só um instante enquanto encerramos tudo com segurança.", "Please wait while everything is closed safely."), ("Tempo restante: calculando...", "Time remaining: calculating..."), ("Progresso combinado", "Combined progress"),
        ("Copiando os dados...", "Copying data..."), ("Checando tudo...", "Checking everything..."), ("Em andamento...", "In progress..."), ("Só um instante...", "Just a moment..."), ("Calculando...", "Calculating..."),
        ("Tempo restante:", "Time remaining:"), ("Tempo total:", "Total time:"), ("com sucesso!", "successfully!"), ("ativos!", "active!"), ("Livre:", "Free:"), ("Vida:", "Life:"), ("Nenhum disco selecionado. Clique em Atualizar discos para carregar as informações SMART.", "No disk selected. Click Refresh disks to load SMART information."), ("Pronto para testar. Nenhuma gravação é feita diretamente no disco.", "Ready to test. No data is written directly to the disk."), ("O benchmark deixará o disco selecionado online. Se ele estiver totalmente sem partições, o Lorvimex criará e formatará uma nova partição NTFS usando todo o espaço. Em volumes existentes, o teste usa apenas um arquivo temporário. Continuar?", "The benchmark will leave the selected disk online. If it has no partitions, Lorvimex will create and format a new NTFS partition using all available space. On existing volumes, the test uses only a temporary file. Continue?"), ("O diagnóstico será exibido ao concluir.", "The diagnostics will be displayed when finished."),
        ("Você já está usando a versão mais recente", "You are already using the latest version"), ("Nenhum disco extra protegido", "No additional protected disk"), ("imagens registradas", "registered images"), ("imagem registrada", "registered image"), ("imagens", "images"), ("Selecione um disco antes de abrir o benchmark.", "Select a disk before opening the benchmark."),
        ("Não foi possível reiniciar o equipamento", "Could not restart the computer"),
        ("encontrou um erro de interface e continuou aberto", "encountered an interface error and remained open"),
        ("já está aberto. Feche a instância atual antes de abrir novamente ou atualizar o programa.", "is already open. Close the current instance before opening it again or updating the program."),
        ("erro ao abrir", "startup error"), ("Uma nova versão está pronta", "A new version is ready"),
        ("disponível. O download é seguro e o programa será reiniciado após a instalação.", "is available. The download is secure and the program will restart after installation."),
        ("A partição BRUDBACKUPS e todas as imagens foram preservadas.", "The BRUDBACKUPS partition and all images were preserved."),
        ("As imagens não foram apagadas.", "The images were not erased."), ("Protegido: sistema/aplicativo", "Protected: system/application"),
        ("Verificando disco…", "Checking disk…"), ("Protegido: somente origem", "Protected: source only"),
        ("Somente leitura · restauração bloqueada", "Read-only · restore blocked"), ("Offline · disponível para restauração", "Offline · available for restore"),
        ("Disponível para restauração", "Available for restore"), ("Indisponível para restauração", "Unavailable for restore"),
        ("Identidade física não confere", "Physical identity does not match"), ("Sempre protegido pelo sistema", "Always protected by the system"),
        ("Pode ser destino", "Can be a target"), ("Somente origem", "Source only"), ("Conexão não informada", "Connection not reported"),
        ("Restauração cancelada", "Restore canceled"), ("Clonagem cancelada", "Clone canceled"), ("Backup cancelado", "Backup canceled"),
        ("Restauração interrompida", "Restore interrupted"), ("Clonagem interrompida", "Clone interrupted"), ("Backup interrompido", "Backup interrupted"),
        ("Layout restaurado não reconhecido", "Restored layout not recognized"), ("O PowerShell retornou um erro de disco sem detalhes legíveis.", "PowerShell returned a disk error with no readable details."),
        ("Os dados foram gravados, mas o Windows não concluiu o ajuste final do layout dos destinos.", "The data was written, but Windows did not complete the final target layout adjustment."),
        ("BitLocker detectado na partição", "BitLocker detected on partition"), ("localizando volume NTFS desbloqueado", "locating unlocked NTFS volume"), ("BitLocker desbloqueado; mapa NTFS de blocos usados validado", "BitLocker unlocked; NTFS used-block map validated"), ("A partição BitLocker", "BitLocker partition"), ("A partição", "Partition"), ("usa BitLocker", "uses BitLocker"), ("mas não está desbloqueada como NTFS", "but it is not unlocked as NTFS"), ("Desbloqueie o volume no Windows/WinPE e tente novamente.", "Unlock the volume in Windows/WinPE and try again."),
        ("O CloneMaster não fará fallback RAW integral automaticamente.", "CloneMaster will not automatically fall back to a full RAW backup."),
        ("foi aberta, mas o mapa NTFS de blocos usados não pôde ser validado.", "was opened, but the NTFS used-block map could not be validated."), ("Nenhuma imagem RAW integral foi criada.", "No full RAW image was created."),
        ("O backup Smart de BitLocker requer a visão de volume desbloqueada do Windows ou WinPE.", "BitLocker Smart backup requires an unlocked Windows or WinPE volume view."),
        ("Progresso da restauração", "Restore progress"), ("Progresso da clonagem", "Clone progress"), ("Progresso do backup", "Backup progress"), ("Criando a imagem...", "Creating the image..."), ("Gravando no destino...", "Writing to the target..."), ("Gravando no disco...", "Writing to the disk..."), ("Terminando a imagem...", "Finishing the image..."),
        ("Fase 1 de 3 · Preparando o layout portátil", "Phase 1 of 3 · Preparing the portable layout"),
        ("Fase 2 de 3 · Compactando e gravando a BRDX", "Phase 2 of 3 · Compressing and writing the BRDX"),
        ("Fase 3 de 3 · Verificação rápida de integridade", "Phase 3 of 3 · Quick integrity check"),
        ("Fase 3 de 3 · Conferindo a integridade da imagem", "Phase 3 of 3 · Checking image integrity"), ("Arrumando o destino...", "Adjusting the target..."), ("Abrindo a imagem...", "Opening the image..."), ("Lendo a origem...", "Reading the source..."), ("Vários discos", "Multiple disks"), ("Preserva todas as imagens", "Preserves all images"), ("Atualizar WinPE preservando imagens", "Update WinPE while preserving images"), ("Atualizar licença do WinPE", "Update WinPE license"), ("Renovar autenticação", "Renew authentication"), ("Licença · usuário · máquina", "License · user · computer"), ("Windows ADK + complemento Windows PE", "Windows ADK + Windows PE add-on"),
        ("Componentes do WinPE ausentes", "Missing WinPE components"), ("Baixar complemento WinPE", "Download WinPE add-on"), ("Baixar Windows ADK", "Download Windows ADK"),
        ("Usar tema claro no WinPE", "Use light theme in WinPE"), ("Usar tema escuro no WinPE", "Use dark theme in WinPE"), ("Central de mídia e recuperação", "Media and recovery center"), ("Aparência da mídia", "Media appearance"), ("Escolha o tema que abrirá no WinPE.", "Choose the theme that will open in WinPE."),
        ("Mídias USB disponíveis", "Available USB media"), ("Clique em um dispositivo para selecioná-lo.", "Click a device to select it."),
        ("Escolha a mídia", "Choose the media"), ("Nenhuma mídia selecionada", "No media selected"), ("Criar pendrive WinPE", "Create WinPE USB drive"),
        ("Criação de Pendrive WinPE", "WinPE USB Drive Creation"), ("Criação de Pendrive", "USB Drive Creation"), ("Criador de Mídia Inicializável", "Bootable Media Builder"), ("MÍDIA INICIALIZÁVEL", "BOOTABLE MEDIA"), ("Criar pendrive ou ISO\npara iniciar o CloneMaster+.", "Create a USB drive or ISO\nto boot CloneMaster+."),
        ("Preparar Disco", "Prepare Disk"), ("Limpar disco selecionado", "Clean selected disk"), ("Confirmação exigida", "Confirmation required"),
        ("clean forçado", "forced clean"), ("teste de pendrive/SSD bootável", "bootable USB drive/SSD test"), ("Teste de boot", "Boot test"), ("Iniciar teste no QEMU", "Start QEMU test"),
        ("Benchmark de Disco", "Disk Benchmark"), ("TAMANHO DO TESTE", "TEST SIZE"), ("INICIAR TESTE", "START TEST"), ("Testar velocidade", "Test speed"),
        ("Fechar SMART", "Close SMART"), ("Minimizar SMART", "Minimize SMART"), ("SMART do HD", "DRIVE SMART"),
        ("Proteção inteligente", "Smart protection"), ("Seus dados sempre seguros e acessíveis.", "Your data is always safe and accessible."),
        ("Proteção de discos", "Disk protection"), ("Proteger discos", "Protect disks"), ("Modo administrador", "Administrator mode"), ("Área do cliente", "Customer portal"),
        ("Licença da mídia WinPE", "WinPE media license"), ("Criar conta com teste grátis de 7 dias", "Create account with a 7-day free trial"), ("Código recebido por e-mail", "Code received by email"), ("Reativar por Pix", "Reactivate with Pix"), ("Voltar para entrar", "Back to sign in"), ("Continuar com Google", "Continue with Google"), ("E-mail da conta", "Account email"), ("E-mail", "Email"), ("para experimentar", "to try"), ("para começar", "to get started"), ("7 dias", "7 days"), ("1 licença", "1 license"), ("ativada agora", "activated now"),
        ("Notificações", "Notifications"), ("Abrir local do arquivo", "Open file location"), ("Excluir imagem permanentemente?", "Permanently delete image?"), ("Excluir imagem", "Delete image"), ("Confirmar cancelamento", "Confirm cancellation"), ("Ao concluir", "When finished"), ("Desligar ao concluir", "Shut down when finished"), ("Reiniciar ao concluir", "Restart when finished"), ("Taxa combinada", "Combined throughput"), ("Taxa", "Throughput"), ("Ao mesmo tempo", "At the same time"), ("Selecionar disco", "Select disk"), ("Escolher discos", "Choose disks"), ("Detectar novamente", "Detect again"), ("Nenhum disco conectado", "No disk connected"), ("Resumo da restauração", "Restore summary"), ("Modo de restauração", "Restore mode"), ("Modo de dimensionamento", "Sizing mode"), ("Sem dimensionamento", "No resizing"), ("Usar todo o destino", "Use entire target"), ("Espaço livre a reservar", "Free space to reserve"), ("Aumentar espaço livre reservado", "Increase reserved free space"), ("Diminuir espaço livre reservado", "Decrease reserved free space"),
        ("Aplicado ao modo Em sequência.", "Applied to Sequential mode."), ("Em sequência", "Sequential"), ("Backup selecionado", "Selected backup"), ("Destinos selecionados", "Selected targets"), ("Destino do backup", "Backup destination"), ("Origem do backup", "Backup source"), ("Pasta de destino", "Destination folder"), ("Nome do backup", "Backup name"), ("Imagem do sistema", "System image"), ("Imagens no disco", "Images on disk"), ("Iniciar Backup de Disco", "Start Disk Backup"), ("Iniciar Clonagem", "Start Cloning"), ("Clonar Disco", "Clone Disk"), ("Clique para adicionar", "Click to add"), ("Escolher tema", "Choose theme"), ("Aplicar tema", "Apply theme"), ("TESTES", "TESTS"), ("LEITURA", "READ"), ("GRAVAÇÃO", "WRITE"), ("TOTAL", "TOTAL"), ("Sequencial", "Sequential"), ("Tempo de acesso", "Access time"), ("Pontuação", "Score"), ("Estado de saúde", "Health Status"), ("Nome do atributo", "Attribute Name"), ("Atual", "Current"), ("Pior", "Worst"), ("Limite", "Threshold"), ("Valores brutos", "Raw Values"), ("Status", "Status"), ("Instale o Windows ADK com Deployment Tools e depois o complemento Windows PE.", "Install Windows ADK with Deployment Tools, then install the Windows PE add-on."), ("Selecione um disco e confirme a limpeza.", "Select a disk and confirm the clean operation."), (" para liberar a limpeza.", " to enable the clean operation."), ("Selecione um pendrive USB para criar o WinPE.", "Select a USB drive to create WinPE."), ("Pronto para criar WinPE. Todo o conteúdo do pendrive será apagado.", "Ready to create WinPE. All USB drive contents will be erased."), ("Selecione um dispositivo USB.", "Select a USB device."), ("Selecione um pendrive/SSD externo bootável para testar.", "Select a bootable USB drive or external SSD to test."), ("Pronto para iniciar QEMU em snapshot temporário, sem persistir alterações.", "Ready to start QEMU with a temporary snapshot; changes will not be saved."), ("Ambiente WinPE", "WinPE environment"), ("Mídia bootável", "Bootable media"), ("Crie um ambiente de recuperação com o CloneMaster+ pronto para backup, clonagem e restauração.", "Create a recovery environment with CloneMaster+ ready for backup, cloning, and restore."), ("Usa Windows ADK e adiciona o aplicativo ao ambiente Windows PE.", "Uses Windows ADK and adds the application to the Windows PE environment."), ("Escolha o pendrive ou SSD externo que receberá a mídia.", "Choose the USB drive or external SSD that will receive the media."), ("Revise a seleção e inicie a criação da mídia.", "Review the selection and start creating the media."),
        ("Verificando autorização", "Checking authorization"), ("Mídia não autorizada", "Unauthorized media"),
        ("A licença offline desta mídia está válida e vinculada ao dispositivo original.", "This media's offline license is valid and bound to the original device."),
        ("Esta mídia está verificando a autorização emitida durante a criação.", "This media is checking the authorization issued when it was created."),
        ("Prazo de atualização indisponível.", "Update deadline unavailable."),
        ("A atualização da licença é necessária agora.", "The license must be updated now."),
        ("Antes desse prazo, conecte a mídia à máquina onde ela foi criada e use Atualizar licença do WinPE.", "Before that deadline, connect the media to the computer where it was created and use Update WinPE license."),
        ("Conecte esta mídia na máquina onde ela foi criada e use Atualizar licença do WinPE.", "Connect this media to the computer where it was created and use Update WinPE license."),
        ("A renovação exige a máquina autorizada e o usuário autenticado. Conecte esta mídia ao CloneMaster+ instalado.", "Renewal requires the authorized computer and an authenticated user. Connect this media to the installed CloneMaster+."),
        ("Valide a licença desta máquina antes de atualizar uma mídia WinPE.", "Validate this computer's license before updating WinPE media."),
        ("Entre novamente na sua conta antes de autenticar a mídia WinPE por mais 7 dias.", "Sign in to your account again before authorizing the WinPE media for another seven days."),
        ("Validando a licença, a máquina e o usuário...", "Validating the license, computer, and user..."),
        ("Nenhuma mídia WinPE válida foi encontrada para atualizar.", "No valid WinPE media was found to update."),
        ("Autenticando usuário e máquina para ", "Authenticating user and computer for "),
        ("O servidor autorizou a licença, mas a mídia está protegida contra gravação.", "The server authorized the license, but the media is write-protected."),
        ("Licença WinPE conferida no servidor e atualizada por mais 7 dias.", "The WinPE license was checked on the server and updated for another seven days."),
        (" licenças WinPE conferidas no servidor e atualizadas.", " WinPE licenses checked on the server and updated."),
        ("Nenhuma mídia WinPE licenciada conectada.", "No licensed WinPE media is connected."),
        ("1 mídia WinPE conectada. Confira UID, validade e duração das imagens.", "One WinPE media device is connected. Check its UID, validity, and image durations."),
        (" mídias WinPE conectadas. Confira cada UID antes de atualizar.", " WinPE media devices are connected. Check each UID before updating."),
        ("O inventário inicial não encontrou um disco de destino disponível. Use Atualizar discos e tente novamente.", "The initial inventory did not find an available target disk. Refresh the disks and try again."),
        ("Selecione um disco não protegido.", "Select an unprotected disk."),
        ("Instale o Windows ADK (Deployment Tools) e o complemento Windows PE. Os links oficiais estão nesta tela.", "Install Windows ADK (Deployment Tools) and the Windows PE add-on. The official links are on this screen."),
        ("Selecione uma mídia USB não protegida.", "Select unprotected USB media."),
        ("Valide a licença desta máquina antes de gravar uma mídia WinPE.", "Validate this computer's license before writing WinPE media."),
        ("Entre novamente na sua conta antes de autorizar a criação de uma nova mídia WinPE.", "Sign in to your account again before authorizing new WinPE media."),
        ("Confirmando a conta autenticada antes de emitir a mídia WinPE...", "Confirming the authenticated account before issuing the WinPE media..."),
        ("Sessão expirada. Entre novamente antes de criar o WinPE.", "Session expired. Sign in again before creating WinPE."),
        ("Conta proprietária confirmada para criar WinPE vitalício.", "Owner account confirmed to create lifetime WinPE media."),
        ("Validando a licença antes de emitir a autorização individual da mídia...", "Validating the license before issuing individual media authorization..."),
        ("Autenticando no servidor o usuário e a máquina para a nova mídia WinPE...", "Authenticating the user and computer on the server for the new WinPE media..."),
        ("Instale o Windows ADK e o complemento Windows PE antes de atualizar.", "Install Windows ADK and the Windows PE add-on before updating."),
        ("Selecione a mídia WinPE USB que será atualizada.", "Select the USB WinPE media to update."),
        ("A mídia selecionada não possui um manifesto WinPE atual e compatível.", "The selected media does not have a current, compatible WinPE manifest."),
        ("A atualização deve ser feita pela máquina e licença que emitiram esta mídia.", "The update must be performed by the computer and license that issued this media."),
        ("Entre novamente na sua conta antes de atualizar o WinPE.", "Sign in to your account again before updating WinPE."),
        ("Confirmando a conta autenticada antes de atualizar o WinPE...", "Confirming the authenticated account before updating WinPE..."),
        ("Sessão expirada. Entre novamente antes de atualizar o WinPE.", "Session expired. Sign in again before updating WinPE."),
        ("Esta mídia vitalícia só pode ser atualizada pela conta proprietária autenticada.", "This lifetime media can only be updated by the authenticated owner account."),
        ("Autenticando usuário, máquina e licença antes da atualização...", "Authenticating the user, computer, and license before updating..."),

        ("Selecione o visual da interface", "Select the interface appearance"),
        ("Liquid Glass", "Liquid Glass"), ("Pre-definida", "Predefined"), ("Arquivo", "File"), ("Pasta", "Folder"), ("Imagem Lorvimex", "Lorvimex Image"), ("Data e hora", "Date and time"), ("Duração", "Duration"), ("Sincronizado", "Synced"), ("Mais opções", "More options"), ("Buscar backup...", "Search backups..."), ("Progresso", "Progress"), ("Resumo", "Summary"), ("Próximo", "Next"), ("Abrir", "Open"), ("Alterar", "Change"), ("Renomear", "Rename"), ("Subir", "Up"), ("Trocar", "Change"), ("Depois", "Later"), ("Atualizar agora", "Update now"), ("Atualização disponível", "Update available"), ("Desligar", "Shut down"), ("Reiniciar", "Restart"), ("Aguardando", "Waiting"), ("Disco removido", "Disk removed"), ("Licença válida", "Valid license"), ("Legado — recriar mídia", "Legacy — recreate media"), ("WinPE expirado", "WinPE expired"), ("Restaurar", "Restore"), ("Clonar", "Clone"), ("Verificar", "Check"), ("Não", "No"), ("Imagem", "Image"), ("Discos", "Disks"), ("Disco", "Disk"), ("Padrão", "Default"), ("Claro", "Light"), ("Escuro", "Dark")
    };

    /// <summary>
    /// Raised by SetLanguage only when the language actually changes, with a null sender and empty
    /// arguments. It fires after the culture has been switched but before open windows are
    /// re-translated. Initialize never raises it.
    /// </summary>
    public static event EventHandler? LanguageChanged;
    /// <summary>
    /// Returns the fixed language list through a read-only interface type.
    /// </summary>
    public static IReadOnlyList<LanguageOption> SupportedLanguages => Languages;

    /// <summary>
    /// Starts as Portuguese, so Translate passes text through unchanged until Initialize or
    /// SetLanguage selects English.
    /// </summary>
    private static string currentLanguage = PortugueseBrazil;
    /// <summary>
    /// Always holds one of the two culture constants, because every assignment goes through
    /// NormalizeLanguage.
    /// </summary>
    public static string CurrentLanguage => currentLanguage;
    /// <summary>
    /// Ordinal comparison is enough here because currentLanguage only ever holds the exact constant
    /// strings.
    /// </summary>
    public static bool IsEnglish => currentLanguage == EnglishUnitedStates;

    /// <summary>
    /// Sorted longest Portuguese phrase first. Static initializers run in text order, so this must
    /// stay below Phrases and above PhrasePattern; moved elsewhere, the pattern builder would read
    /// a null array. OrderByDescending is stable, so equal lengths keep table order.
    /// </summary>
    private static readonly (string Portuguese, string English)[] OrderedPhrases =
        Phrases.OrderByDescending(pair => pair.Portuguese.Length).ToArray();

    /// <summary>
    /// A single alternation of every Portuguese phrase. At each position the engine tries the
    /// alternatives left to right, so longest-first ordering makes "Disco de origem" win over
    /// "Disco" and become "Source disk" rather than "Disk de origem". IgnoreCase lets capitalised
    /// text match as well. CultureInvariant keeps case folding independent of the thread culture,
    /// which this class itself changes.
    /// </summary>
    private static readonly Regex PhrasePattern = new(
        string.Join("|", OrderedPhrases.Select(pair => BuildPhraseExpression(pair.Portuguese))),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Reverse table for English-to-Portuguese, sorted by English length. Pairs whose sides are
    /// equal ignoring case are dropped, so text like "Status" or "TOTAL" is never rewritten.
    /// Several Portuguese phrases share one English text, such as "Unavailable"; the first of them
    /// in table order is the one restored.
    /// </summary>
    private static readonly (string Portuguese, string English)[] OrderedEnglishPhrases =
        Phrases.Where(pair => !string.Equals(pair.Portuguese, pair.English, StringComparison.OrdinalIgnoreCase))
               .OrderByDescending(pair => pair.English.Length)
               .ToArray();

    /// <summary>
    /// Alternation for the reverse direction. "No" is anchored to the whole string with \A and \z,
    /// so only a value that is exactly "No" (in any case) becomes "Não". Within longer text such as
    /// "No disk" the longer entry matches, and a lone "No" inside other English text is left alone.
    /// </summary>
    private static readonly Regex EnglishPhrasePattern = new(
        string.Join("|", OrderedEnglishPhrases.Select(pair => pair.English.Equals("No", StringComparison.OrdinalIgnoreCase)
            ? @"\ANo\z"
            : BuildPhraseExpression(pair.English))),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps any input to one of the two supported culture names. Only "en-US" and "en", compared
    /// without case, give English. Null, empty, "en-GB" or "es" all fall back to Portuguese, so no
    /// caller can select an unsupported culture.
    /// </summary>
    public static string NormalizeLanguage(string? language)
    {
        // The two checks compare without case, so "EN-us" also counts as English.
        return string.Equals(language, EnglishUnitedStates, StringComparison.OrdinalIgnoreCase)
            || string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
                ? EnglishUnitedStates
                : PortugueseBrazil;
    }

    /// <summary>
    /// Sets the starting language without raising LanguageChanged or touching any window, so it can
    /// run before an Application or any element exists.
    /// </summary>
    public static void Initialize(string? language)
    {
        // Uses the same normalisation as SetLanguage, so a stored setting such as "en", null or an
        // unknown code still produces a valid language.
        currentLanguage = NormalizeLanguage(language);
        // Unlike SetLanguage, this applies the culture even when the language is already current.
        // Initializing with English therefore also sets englishUsed.
        ApplyCulture();
    }

    /// <summary>
    /// Switches language at run time. Call it on the thread that owns Application.Current, because
    /// it enumerates that object's Windows collection and sets element properties.
    /// </summary>
    public static void SetLanguage(string? language)
    {
        // Normalising before comparing means "en", "EN" and "en-US" are one request, and any
        // unknown code is a request for Portuguese.
        var normalized = NormalizeLanguage(language);
        // Same language: no culture change, no event and no tree walk.
        if (currentLanguage == normalized) return;

        // The field is written before ApplyCulture because ApplyCulture reads IsEnglish to choose
        // the culture and to decide whether to set englishUsed.
        currentLanguage = normalized;
        // The culture is set before the event, so handlers that format dates or numbers already
        // see the new culture.
        ApplyCulture();
        // The sender is null because the class is static.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
        // Application.Current is null when no WPF application is running. In that case only the
        // culture and the event change.
        var application = Application.Current;
        // Each window's whole logical and visual tree is walked. Elements created later are
        // covered by the Loaded class handlers, provided RegisterWpfHooks has been called.
        if (application is not null)
            foreach (Window window in application.Windows) ApplyToTree(window);
    }

    /// <summary>
    /// Rewrites every known Portuguese phrase in the text to English and leaves unknown words,
    /// numbers and spacing as they are. Example: for "Tempo restante: 12 min" the regex first tries
    /// "Tempo restante: calculando...", fails, then matches "Tempo restante:", giving "Time
    /// remaining: 12 min". It touches no WPF type, so it also works where WPF is not loaded.
    /// </summary>
    public static string Translate(string? text)
    {
        // In Portuguese mode, or for blank text, the input comes back as it is. Null becomes an
        // empty string in every mode.
        if (!IsEnglish || string.IsNullOrWhiteSpace(text)) return text ?? "";
        // Replace collects matches on the original input and never rescans replaced text, so
        // English output is not matched again as Portuguese.
        return PhrasePattern.Replace(text, match =>
        {
            // The match does not say which alternative produced it, so the pair is looked up again
            // by a case-insensitive comparison. Because OrderedPhrases is scanned in order, when
            // several entries differ only in case (a mixed-case phrase and its capitalised form)
            // the first equal-length one in table order supplies the English.
            foreach (var (portuguese, english) in OrderedPhrases)
                if (string.Equals(portuguese, match.Value, StringComparison.OrdinalIgnoreCase))
                    return english;
            // Fallback for when no pair compares equal to the matched text: the original text is
            // kept.
            return match.Value;
        });
    }

    /// <summary>
    /// Inverse of Translate, called only from ApplyValue in Portuguese mode for values that are not
    /// this class's last recorded output. It does not check the current language or handle null;
    /// its caller filters out blank values first.
    /// </summary>
    private static string TranslateToPortuguese(string text)
    {
        // Same single-pass replacement as Translate, run over the English pattern.
        return EnglishPhrasePattern.Replace(text, match =>
        {
            // Searches the reverse table, so where an English text is shared by several pairs, the
            // earliest in table order decides the Portuguese.
            foreach (var (portuguese, english) in OrderedEnglishPhrases)
                if (string.Equals(english, match.Value, StringComparison.OrdinalIgnoreCase))
                    return portuguese;
            // Fallback for when no pair equals the matched text ignoring case: the match is kept
            // as it is.
            return match.Value;
        });
    }

    /// <summary>
    /// Turns a phrase into a regex fragment that matches it literally and only as a whole word. A
    /// lookbehind is added when the phrase starts with a letter or digit, and a lookahead when it
    /// ends with one. "Disco" thus becomes (?&lt;![\p{L}\p{N}])Disco(?![\p{L}\p{N}]) and cannot
    /// match inside "Discos" or "Discoteca".
    /// </summary>
    private static string BuildPhraseExpression(string phrase)
    {
        // Escaping keeps characters such as '.', '(', '?' and the backslashes in the network-path
        // phrases literal.
        var expression = Regex.Escape(phrase);
        // Phrases that start with a space or punctuation get no lookbehind, so " e " matches
        // between any two words: "A e B" becomes "A and B".
        if (phrase.Length > 0 && char.IsLetterOrDigit(phrase[0]))
            expression = @"(?<![\p{L}\p{N}])" + expression;
        // Likewise "Tempo restante:" ends with ':' and may be followed by anything, digits
        // included.
        if (phrase.Length > 0 && char.IsLetterOrDigit(phrase[^1]))
            expression += @"(?![\p{L}\p{N}])";
        return expression;
    }

    /// <summary>
    /// Going through the nested holder means the attached properties are registered only when an
    /// element method first reads them.
    /// </summary>
    private static DependencyProperty StateProperty => AttachedProperties.State;

    /// <summary>
    /// Holds the untranslated tooltip text of each element, stored as a local value.
    /// </summary>
    private static DependencyProperty OriginalToolTipProperty => AttachedProperties.OriginalToolTip;

    // Registered on first use, so that Translate runs where WPF is not loaded (the automation service).
    private static class AttachedProperties
    {
        /// <summary>
        /// Owned by LocalizationService; holds the LocalizationState object that GetState creates
        /// lazily for each element.
        /// </summary>
        public static readonly DependencyProperty State = DependencyProperty.RegisterAttached(
            "State", typeof(LocalizationState), typeof(LocalizationService));

        /// <summary>
        /// Tooltip text as the application set it, before any translation was applied.
        /// </summary>
        public static readonly DependencyProperty OriginalToolTip = DependencyProperty.RegisterAttached(
            "OriginalToolTip", typeof(string), typeof(LocalizationService));
    }

    /// <summary>
    /// Per-element record shared by the text-property path and the tooltip path. It is created once
    /// per element and stays attached to it.
    /// </summary>
    private sealed class LocalizationState
    {
        /// <summary>
        /// True while a value-changed handler is registered, or after an attempt that found no
        /// property descriptor. Unloaded resets it so the next Loaded registers again.
        /// </summary>
        public bool IsAttached { get; set; }
        /// <summary>
        /// Re-entrancy guard: writing the property fires the value-changed handler synchronously,
        /// which would otherwise process the value just written.
        /// </summary>
        public bool IsApplying { get; set; }
        /// <summary>
        /// Last Portuguese value that was translated. When switching back, it is restored verbatim
        /// if the element still shows Translated.
        /// </summary>
        public string? Source { get; set; }
        /// <summary>
        /// English text this class last wrote. Comparing against it tells whether the element still
        /// shows that output or has been changed since.
        /// </summary>
        public string? Translated { get; set; }
        /// <summary>
        /// Tooltip text last written by AttachAndApply, used to notice when the application
        /// replaces the tooltip.
        /// </summary>
        public string? ShownToolTip { get; set; }
    }

    /// <summary>
    /// Guards RegisterWpfHooks. Class handlers last for the process, so registering twice would run
    /// AttachAndApply twice per Loaded event.
    /// </summary>
    private static bool hooksRegistered;
    /// <summary>
    /// Set once English culture has been applied and never cleared in the shown code. While it is
    /// false, Portuguese mode skips the reverse pass entirely.
    /// </summary>
    private static bool englishUsed;

    /// <summary>
    /// Installs process-wide Loaded class handlers for FrameworkElement and
    /// FrameworkContentElement, so each element of those kinds, Run inlines included, is attached
    /// and translated when it loads. Calls after the first do nothing.
    /// </summary>
    public static void RegisterWpfHooks()
    {
        if (hooksRegistered) return;
        // The flag is never cleared, so the hooks stay for the life of the process.
        hooksRegistered = true;

        // A class handler runs for every instance of the type and its subclasses, before instance
        // handlers, and only when the element raises Loaded.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => AttachAndApply(sender as DependencyObject)));

        // Content elements such as Run raise their own Loaded event, which the FrameworkElement
        // handler does not receive.
        EventManager.RegisterClassHandler(
            typeof(FrameworkContentElement),
            FrameworkContentElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => AttachAndApply(sender as DependencyObject)));
    }

    /// <summary>
    /// Public entry point that walks one tree with a fresh visited set, so each element is
    /// processed at most once per call.
    /// </summary>
    public static void ApplyToTree(DependencyObject root)
    {
        // Reference equality keeps elements that override Equals distinct. The logical and visual
        // trees overlap, so an element is often reachable both ways.
        var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        // Nodes reached through both logical and visual children are handled once, thanks to the
        // shared set.
        ApplyToTree(root, visited);
    }

    public static void ApplyAfterLayout(FrameworkElement root)
    {
        // Apply once immediately, then again at Loaded priority so controls
        // created during layout and template expansion are translated as well.
        ApplyToTree(root);
        // The returned operation is discarded. The second pass runs later on the element's
        // dispatcher with its own visited set, so elements already handled are applied again. A
        // translated value normally no longer contains Portuguese phrases, so a repeat pass leaves
        // it as it is.
        _ = root.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ApplyToTree(root)));
    }

    /// <summary>
    /// Depth-first walk over each node's logical children and then its visual children.
    /// </summary>
    private static void ApplyToTree(DependencyObject root, HashSet<DependencyObject> visited)
    {
        // Add returns false for an element already seen in this walk, which stops both duplicates
        // and cycles.
        if (!visited.Add(root)) return;

        // The element itself is handled before any of its children.
        AttachAndApply(root);

        // Logical children can include plain objects such as strings, which OfType drops. The
        // children are copied to an array first, so the recursion runs over a fixed list even if
        // the collection changes during the walk.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToArray())
            ApplyToTree(child, visited);

        // VisualTreeHelper throws for anything that is neither Visual nor Visual3D, such as Run
        // and other content elements, so those stop after the logical walk.
        if (root is not (Visual or Visual3D)) return;
        // Counts only direct visual children; the recursion descends further.
        var count = VisualTreeHelper.GetChildrenCount(root);
        // Visual children include template parts that never appear in the logical tree, such as
        // the text presenter inside a control's template.
        for (var index = 0; index < count; index++)
            ApplyToTree(VisualTreeHelper.GetChild(root, index), visited);
    }

    /// <summary>
    /// Picks the one text property this element displays, hooks it for later changes and applies
    /// the current language, then handles a string tooltip separately. A null element, which the
    /// Loaded handlers pass when the sender is not a DependencyObject, is ignored.
    /// </summary>
    private static void AttachAndApply(DependencyObject? element)
    {
        if (element is null) return;

        // The first matching case wins. HeaderedContentControl is tested before ContentControl
        // because it derives from it, and Window comes last, so a window reaches its Title case
        // only when its Content is not a string. Elements of any other type skip the switch and
        // only get their tooltip handled below.
        switch (element)
        {
            // Handled whether the text came from markup, a binding or code; Run elements inside a
            // TextBlock are also reached by the walk and keep their own state.
            case TextBlock textBlock:
                // SetCurrentValue changes the shown value without replacing a binding or local
                // value. A later update from the source still arrives and triggers translation
                // again through the change handler.
                Attach(textBlock, TextBlock.TextProperty,
                    () => textBlock.Text,
                    value => textBlock.SetCurrentValue(TextBlock.TextProperty, value));
                break;
            // The text is matched as it stands. A leading access-key underscore counts as
            // punctuation for the word-boundary checks, so "_Abrir" still becomes "_Open".
            case AccessText accessText:
                Attach(accessText, AccessText.TextProperty,
                    () => accessText.Text,
                    value => accessText.SetCurrentValue(AccessText.TextProperty, value));
                break;
            // The property pattern matches only while Header holds a string. A control whose
            // header is another element falls through to the ContentControl case when its Content
            // is a string; otherwise the walk reaches the header's own text elements.
            case HeaderedContentControl { Header: string } headered:
                // The getter falls back to an empty string if Header no longer holds a string when
                // a change fires; ApplyValue then skips it as blank.
                Attach(headered, HeaderedContentControl.HeaderProperty,
                    () => headered.Header as string ?? "",
                    value => headered.SetCurrentValue(HeaderedContentControl.HeaderProperty, value));
                break;
            // Buttons, labels and other content controls with string content are translated here,
            // while element content is handled through its own children.
            case ContentControl { Content: string } content:
                // The same fallback applies to Content: if it is replaced by an object, the getter
                // yields empty text and nothing is written.
                Attach(content, ContentControl.ContentProperty,
                    () => content.Content as string ?? "",
                    value => content.SetCurrentValue(ContentControl.ContentProperty, value));
                break;
            // Runs are content elements, reached by the FrameworkContentElement Loaded handler or
            // by the logical walk.
            case Run run:
                Attach(run, Run.TextProperty,
                    () => run.Text,
                    value => run.SetCurrentValue(Run.TextProperty, value));
                break;
            // Windows arrive here only when their Content is not a string, because the
            // ContentControl case matches first.
            case Window window:
                // Title is a plain string property, so a non-empty title is translated like any
                // other text.
                Attach(window, Window.TitleProperty,
                    () => window.Title,
                    value => window.SetCurrentValue(Window.TitleProperty, value));
                break;
        }

        // Tooltips are handled for every FrameworkElement whose tooltip is a string, whatever
        // happened in the switch. They get no change notification, so they are refreshed only when
        // this method runs again, on Loaded or during a tree walk.
        if (element is FrameworkElement { ToolTip: string } framework)
        {
            // Shares the same state object that the text-property path uses for this element.
            var current = framework.ToolTip as string ?? "";
            var toolTipState = GetState(framework);
            // The original is replaced when none is stored yet, or when the current tooltip
            // differs from the one this method last showed, which means the application set a new
            // one. Example: original "Apagar" is shown as "Delete" and ShownToolTip becomes
            // "Delete". A later pass sees "Delete" equal to ShownToolTip and keeps "Apagar". If
            // the application then sets "Pausar tarefa", that differs and becomes the new
            // original.
            if (framework.GetValue(OriginalToolTipProperty) is not string || current != toolTipState.ShownToolTip)
                framework.SetValue(OriginalToolTipProperty, current);
            // The shown tooltip is always derived from the stored original, so switching back to
            // Portuguese restores "Apagar" exactly, with no reverse translation. The original is
            // stored with SetValue as a local value, while the display uses SetCurrentValue so any
            // tooltip binding stays in place.
            framework.SetCurrentValue(FrameworkElement.ToolTipProperty, IsEnglish
                ? Translate(framework.GetValue(OriginalToolTipProperty) as string)
                : framework.GetValue(OriginalToolTipProperty) as string);
            // Records what is now displayed, for the comparison on the next pass.
            toolTipState.ShownToolTip = framework.ToolTip as string;
        }
    }

    /// <summary>
    /// Hooks value-change notification for one text property once per load cycle, then applies the
    /// current language. The getter and setter close over the typed element, so ApplyValue stays
    /// independent of the element type.
    /// </summary>
    private static void Attach(DependencyObject target, DependencyProperty property, Func<string> getter, Action<string> setter)
    {
        var state = GetState(target);
        // Loaded can fire more than once and tree walks repeat, so this flag prevents stacking
        // duplicate change handlers.
        if (!state.IsAttached)
        {
            // Set before the descriptor lookup, so a lookup that returns null is not attempted
            // again on later calls.
            state.IsAttached = true;
            // The descriptor is looked up for the element's runtime type, which AddValueChanged
            // needs for that instance.
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
            // Without a descriptor no handler is added, yet IsAttached stays true, so this element
            // is updated only when Attach or a tree walk runs again.
            if (descriptor is not null)
            {
                // Every later change to the property, whether from code, a binding or a style,
                // runs ApplyValue on the new value.
                EventHandler changed = (_, _) => ApplyValue(target, getter, setter);
                // AddValueChanged keeps references to the element and the handler until
                // RemoveValueChanged is called, which is what the Unloaded handler below does.
                descriptor.AddValueChanged(target, changed);
                // Declared first and assigned afterwards, so the lambda can refer to itself when
                // it unsubscribes.
                RoutedEventHandler? unloaded = null;
                unloaded = (_, _) =>
                {
                    // Unhooks the change handler and clears IsAttached so the next Loaded hooks it
                    // again. The state object, with its Source and Translated values, stays on the
                    // element.
                    descriptor.RemoveValueChanged(target, changed);
                    state.IsAttached = false;
                    // Removes itself, so repeated load and unload cycles do not pile up Unloaded
                    // handlers.
                    if (target is FrameworkElement element) element.Unloaded -= unloaded;
                    else if (target is FrameworkContentElement contentElement) contentElement.Unloaded -= unloaded;
                };
                // Every type in the switch is a FrameworkElement or a FrameworkContentElement, so
                // one of these two subscriptions runs whenever a descriptor was found.
                if (target is FrameworkElement frameworkElement) frameworkElement.Unloaded += unloaded;
                else if (target is FrameworkContentElement frameworkContentElement) frameworkContentElement.Unloaded += unloaded;
            }
        }

        // Runs on every call, the first included, so the element matches the current language
        // right away.
        ApplyValue(target, getter, setter);
    }

    /// <summary>
    /// Writes the current language's form of one text property, keeping enough state to undo it.
    /// Example in English: a TextBlock showing "Cancelar" gets Source "Cancelar" and Translated
    /// "Cancel" and then shows "Cancel". After a switch to Portuguese, the value "Cancel" equals
    /// Translated, so "Cancelar" is restored.
    /// </summary>
    private static void ApplyValue(DependencyObject target, Func<string> getter, Action<string> setter)
    {
        // The same state object that Attach and the tooltip path use for this element.
        var state = GetState(target);
        // The setter call below raises the change handler synchronously; this stops that nested
        // call.
        if (state.IsApplying) return;

        // The getter reads the live value, so the property's current content is used, not what it
        // held when the handler was created.
        var value = getter();
        // Blank values, and values made only of digits, punctuation, spaces or private-use glyphs
        // such as "12:30" or "75%", are left untouched.
        if (string.IsNullOrWhiteSpace(value) || IsSymbol(value)) return;

        // Portuguese mode: undo the English, using the most exact source available.
        if (!IsEnglish)
        {
            // If the element still shows this class's last English output, the stored Portuguese
            // comes back verbatim. Otherwise, once English has been used in this process, the
            // value goes through the reverse table; this covers English the element shows that is
            // not its recorded translation, such as text produced by calling Translate directly.
            // Before English has ever been used, the value is kept as it is.
            var restored = value == state.Translated && state.Source is not null
                ? state.Source
                : englishUsed ? TranslateToPortuguese(value) : value;
            // Writing only on a real change avoids a needless property write and change
            // notification.
            if (restored != value)
            {
                // The guard is raised around the write, so the change notification it causes
                // returns at once.
                state.IsApplying = true;
                setter(restored);
                state.IsApplying = false;
            }
            // Portuguese mode never updates Source or Translated; they keep the last English
            // translation for any later restore.
            return;
        }

        // English mode: translate the current value, wherever it came from.
        var translated = Translate(value);
        // No known phrase: nothing is written, and Source and Translated keep their previous
        // values.
        if (translated == value) return;

        // Source is overwritten on each translation, so new Portuguese text from a binding
        // replaces the older source.
        state.Source = value;
        // Translated is what later Portuguese passes compare the live value against.
        state.Translated = translated;
        state.IsApplying = true;
        // Every setter goes through SetCurrentValue, so bindings stay in place.
        setter(translated);
        state.IsApplying = false;
    }

    /// <summary>
    /// Returns the element's LocalizationState, creating and attaching it on first use so later
    /// calls get the same object. Reading and writing attached values needs the element's owning
    /// thread.
    /// </summary>
    private static LocalizationState GetState(DependencyObject target)
    {
        // The first read of StateProperty is also what registers the attached properties.
        if (target.GetValue(StateProperty) is LocalizationState state) return state;
        state = new LocalizationState();
        // Stored as a local value of the attached property on this element.
        target.SetValue(StateProperty, state);
        return state;
    }

    /// <summary>
    /// True when every character is whitespace, punctuation, a decimal digit, or in the private-use
    /// range U+E000 to U+F8FF; such text holds nothing to translate. An empty string also counts,
    /// but callers drop blank values first. Any letter makes it false, so "5 GB" still goes to the
    /// translator and comes back unchanged.
    /// </summary>
    private static bool IsSymbol(string value)
    {
        // Characters outside the basic plane arrive as surrogate halves, which are neither digits,
        // punctuation nor in the private-use range, so they make the text count as not purely
        // symbolic.
        return value.All(character => char.IsWhiteSpace(character) || char.IsPunctuation(character) || char.IsDigit(character) || (character >= '\uE000' && character <= '\uF8FF'));
    }

    /// <summary>
    /// Makes the selected language the culture of the calling thread and the default for threads
    /// that do not set their own, so number and date formatting follows the interface language.
    /// </summary>
    private static void ApplyCulture()
    {
        // Sticky flag: once true it stays true, enabling reverse translation for the rest of the
        // process.
        if (IsEnglish) englishUsed = true;
        // GetCultureInfo returns a cached, read-only culture for "pt-BR" or "en-US".
        var culture = CultureInfo.GetCultureInfo(currentLanguage);
        // These defaults apply to threads whose culture has not been set explicitly.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // The calling thread is set directly as well, so the change takes effect here without
        // relying on the defaults.
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }
}
