/*
 * Defines the data records that a PXE boot service passes around: its settings, a snapshot of its
 * running state, and a description of a network interface. PxeServiceConfiguration carries the
 * served root path, the server address and access token, one boot file each for UEFI x64, BIOS and
 * UEFI ARM64 clients, the DHCP lease range, subnet mask, HTTP port and managed interface settings.
 * It is written and read as JSON with snake_case key names.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace GallaRia.Services;

public sealed record PxeServiceConfiguration(
    bool Enabled,
    string RootPath,
    string ServerIpv4,
    string AccessToken,
    string UefiX64BootFile,
    string BiosBootFile,
    string UefiArm64BootFile,
    bool EmbeddedDhcp,
    string LeaseStart,
    string LeaseEnd,
    string SubnetMask,
    int HttpPort,
    int ManagedInterfaceIndex,
    bool ManagedNetworkAlias,
    string? WritableBackupDirectory = null)
{
    /// <summary>
    /// Each positional parameter is redeclared as an explicit property with the same name, so the
    /// compiler uses these properties instead of generating its own, and the JSON name attribute
    /// can sit on them; each property is initialized from its matching constructor parameter.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = Enabled;

    [System.Text.Json.Serialization.JsonPropertyName("root_path")]
    public string RootPath { get; init; } = RootPath;

    [System.Text.Json.Serialization.JsonPropertyName("server_ipv4")]
    public string ServerIpv4 { get; init; } = ServerIpv4;

    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = AccessToken;

    [System.Text.Json.Serialization.JsonPropertyName("uefi_x64_boot_file")]
    public string UefiX64BootFile { get; init; } = UefiX64BootFile;

    [System.Text.Json.Serialization.JsonPropertyName("bios_boot_file")]
    public string BiosBootFile { get; init; } = BiosBootFile;

    [System.Text.Json.Serialization.JsonPropertyName("uefi_arm64_boot_file")]
    public string UefiArm64BootFile { get; init; } = UefiArm64BootFile;

    [System.Text.Json.Serialization.JsonPropertyName("embedded_dhcp")]
    public bool EmbeddedDhcp { get; init; } = EmbeddedDhcp;

    [System.Text.Json.Serialization.JsonPropertyName("lease_start")]
    public string LeaseStart { get; init; } = LeaseStart;

    [System.Text.Json.Serialization.JsonPropertyName("lease_end")]
    public string LeaseEnd { get; init; } = LeaseEnd;

    [System.Text.Json.Serialization.JsonPropertyName("subnet_mask")]
    public string SubnetMask { get; init; } = SubnetMask;

    [System.Text.Json.Serialization.JsonPropertyName("http_port")]
    public int HttpPort { get; init; } = HttpPort;

    [System.Text.Json.Serialization.JsonPropertyName("managed_interface_index")]
    public int ManagedInterfaceIndex { get; init; } = ManagedInterfaceIndex;

    [System.Text.Json.Serialization.JsonPropertyName("managed_network_alias")]
    public bool ManagedNetworkAlias { get; init; } = ManagedNetworkAlias;

    /// <summary>
    /// This is the only optional parameter; a caller that leaves it out gets null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("writable_backup_directory")]
    public string? WritableBackupDirectory { get; init; } = WritableBackupDirectory;
};

/// <summary>
/// Clients is a read-only list, so a status value gives a fixed snapshot of client state as of
/// UpdatedAtUtc.
/// </summary>
public sealed record PxeServiceStatus(
    bool Running,
    string Message,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<PxeClientStatus> Clients);

/// <summary>
/// HasGateway and HasDhcpServer let a caller tell whether the interface already sits on a routed
/// network or one that runs its own DHCP server.
/// </summary>
public sealed record PxeNetworkInterface(string Address, string Name, int InterfaceIndex, bool HasGateway, bool HasDhcpServer);
