/*
 * Runs a PXE boot service as a hosted background worker, configured from a JSON file in the
 * machine-wide data folder. The options record reads and checks that file, and ExecuteAsync loads
 * it once before anything else starts. The worker then runs TFTP, proxy DHCP, health and boot HTTP
 * servers side by side, along with a loop that refreshes the image catalog every five seconds. All
 * of them share one client registry, which also records the running or stopped status.
 */
using System.Net;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using GallaRia.Services;
using IOPath = System.IO.Path;
using Microsoft.Win32;

namespace ValraVia;

/// <summary>
/// The defaults apply only when a JSON key is missing, because the deserializer fills in omitted
/// constructor parameters with their default values.
/// </summary>
public sealed record PxeServiceOptions(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("root_path")] string RootPath,
    [property: JsonPropertyName("server_ipv4")] string ServerIpv4,
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("uefi_x64_boot_file")] string UefiX64BootFile = @"ipxe\x86_64-sb\ipxe-shim.efi",
    [property: JsonPropertyName("bios_boot_file")] string BiosBootFile = @"ipxe\undionly.kpxe",
    [property: JsonPropertyName("uefi_arm64_boot_file")] string UefiArm64BootFile = @"ipxe\arm64-sb\ipxe-shim.efi",
    [property: JsonPropertyName("embedded_dhcp")] bool EmbeddedDhcp = true,
    [property: JsonPropertyName("lease_start")] string LeaseStart = "172.31.254.100",
    [property: JsonPropertyName("lease_end")] string LeaseEnd = "172.31.254.240",
    [property: JsonPropertyName("subnet_mask")] string SubnetMask = "255.255.255.0",
    [property: JsonPropertyName("http_port")] int HttpPort = 8088,
    [property: JsonPropertyName("managed_interface_index")] int ManagedInterfaceIndex = 0,
    [property: JsonPropertyName("managed_network_alias")] bool ManagedNetworkAlias = false,
    [property: JsonPropertyName("writable_backup_directory")] string? WritableBackupDirectory = null)
{
    public static string DataDirectory => IOPath.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Lorvimex", "CloneMaster", "PXE");

    public static string ConfigPath => IOPath.Combine(DataDirectory, "pxe-config.json");
    public static string StatusPath => IOPath.Combine(DataDirectory, "pxe-status.json");

    /// <summary>
    /// Fails with an exception at the first problem it finds, so a loaded options object always has
    /// an existing root, boot files, IPv4 addresses, a port and a token that passed these checks.
    /// </summary>
    public static PxeServiceOptions Load(string? path = null)
    {
        var json = File.ReadAllText(path ?? ConfigPath);
        var options = JsonSerializer.Deserialize<PxeServiceOptions>(json)
                      ?? throw new InvalidOperationException("Configuração PXE inválida.");
        if (!options.Enabled)
            throw new InvalidOperationException("O servidor PXE não foi publicado.");
        if (!Directory.Exists(options.RootPath))
            throw new DirectoryNotFoundException("Raiz TFTP não encontrada.");
        // Boot file paths are normalized before Path.Combine, because a leading separator would
        // make Combine drop RootPath.
        if (!File.Exists(IOPath.Combine(options.RootPath, NormalizeRelativePath(options.UefiX64BootFile))))
            throw new FileNotFoundException("Carregador UEFI x64 não encontrado na raiz PXE.");
        if (!File.Exists(IOPath.Combine(options.RootPath, NormalizeRelativePath(options.BiosBootFile))))
            throw new FileNotFoundException("Carregador BIOS não encontrado na raiz PXE.");
        if (!File.Exists(IOPath.Combine(options.RootPath, "ipxe", "wimboot")))
            throw new FileNotFoundException("Carregador WinPE HTTP não encontrado na raiz PXE.");
        if (!IPAddress.TryParse(options.ServerIpv4, out var serverAddress) ||
            serverAddress.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException("IPv4 do servidor PXE inválido.");
        // All three DHCP addresses must parse as IPv4, but their values are not compared with each
        // other or with ServerIpv4.
        if (!IPAddress.TryParse(options.LeaseStart, out var firstLease) ||
            firstLease.AddressFamily != AddressFamily.InterNetwork ||
            !IPAddress.TryParse(options.LeaseEnd, out var lastLease) ||
            lastLease.AddressFamily != AddressFamily.InterNetwork ||
            !IPAddress.TryParse(options.SubnetMask, out var subnet) ||
            subnet.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException("Faixa DHCP do servidor PXE inválida.");
        // This allows ports 1024 through 65535, so the default 8088 passes and 80 is rejected.
        if (options.HttpPort is < 1024 or > 65535)
            throw new InvalidOperationException("Porta HTTP PXE inválida.");
        if (options.AccessToken.Length < 32)
            throw new InvalidOperationException("Token PXE inválido.");
        return options;
    }

    public static string NormalizeRelativePath(string path)
    {
        return path
            .Replace('/', IOPath.DirectorySeparatorChar)
            .Replace('\\', IOPath.DirectorySeparatorChar)
            .TrimStart(IOPath.DirectorySeparatorChar);
    }
}

public sealed class PxeWorker : BackgroundService
{
    public const string ServiceName = "GallaRiaPxe";

    private readonly ILogger<PxeWorker> _logger;
    private readonly PxeClientRegistry _clients;

    public PxeWorker(ILogger<PxeWorker> logger, PxeClientRegistry clients)
    {
        _logger = logger;
        _clients = clients;
    }

    /// <summary>
    /// The do-while refreshes once right away, then after each five-second tick, until cancellation
    /// makes WaitForNextTickAsync throw.
    /// </summary>
    private async Task UpdateImageCatalogAsync(
        PxeServiceOptions options,
        CancellationToken token)
    {
        // The publisher gets the folder above PXE, which is the CloneMaster folder, not the PXE
        // data folder itself.
        var parent = IOPath.GetDirectoryName(PxeServiceOptions.DataDirectory);
        PxeCatalogPublisher? publisher = null;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        do
        {
            try
            {
                // The publisher is created lazily inside the try, so if its constructor throws,
                // the field stays null and creation is tried again on the next tick.
                publisher ??= new PxeCatalogPublisher(
                    parent,
                    PxeMachineIdentity.Current,
                    new WindowsPxeShareManager("LorvimexPxeReader"),
                    options.WritableBackupDirectory);
                await publisher.RefreshAsync(token);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // The error is logged and the loop continues, so a failed refresh never stops the
                // other servers.
                _logger.LogError(error, "Falha ao atualizar o catálogo local PXE.");
            }
        } while (await timer.WaitForNextTickAsync(token));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // If the configuration is invalid, no server is started and the general catch records
            // the failure status.
            var options = PxeServiceOptions.Load();
            _clients.WriteStatus(true, $"PXE Lorvimex ativo em {options.ServerIpv4} • WinPE por HTTP {options.HttpPort}");
            await using var tftp = new TftpServer(options, _clients, _logger);
            await using var dhcp = new ProxyDhcpServer(options, _clients, _logger);
            await using var health = new PxeHealthServer(options, _clients, _logger);
            await using var bootHttp = new PxeBootHttpServer(options, _clients, _logger);
            // The outer await waits for the first task to finish, and the inner await rethrows
            // that task's exception. Leaving the block disposes all four servers, even though the
            // other tasks are still running.
            await await Task.WhenAny(
                tftp.RunAsync(stoppingToken),
                dhcp.RunAsync(stoppingToken),
                health.RunAsync(stoppingToken),
                bootHttp.RunAsync(stoppingToken),
                UpdateImageCatalogAsync(options, stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // The status is written before the exception is rethrown, so the error message stays
            // visible after the host stops the worker.
            _logger.LogError(error, "Falha no servidor PXE Lorvimex.");
            _clients.WriteStatus(false, error.Message);
            throw;
        }
        // This runs after a normal shutdown and also when any task ends without an error.
        _clients.WriteStatus(false, "Servidor PXE parado");
    }
}
