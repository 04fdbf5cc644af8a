/*
 * Records reporting whether the PXE server is ready and the last reported stage of each client.
 */
using GallaRia.Models;
using GallaRia.Services;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;

namespace GallaRia.Services;
/// <summary>
/// This attribute applies only to the PxeServerAssessment record that follows.
/// </summary>
[SupportedOSPlatform("windows")]

public sealed record PxeServerAssessment(bool IsReady,string Status,string ServerIpv4,bool HasAdk,bool HasLorvimexService,bool IsRunning,string NetworkInterface,IReadOnlyList<PxeClientStatus>Clients,bool EmbeddedDhcp=false);
public sealed record PxeClientStatus(string MacAddress,string IpAddress,string Stage,DateTimeOffset LastSeenUtc);
