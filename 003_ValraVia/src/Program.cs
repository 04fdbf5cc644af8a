/*
 * Runs a self-test when "--selftest" or "--integration-selftest" is given, matched ignoring case,
 * then prints OK and exits. Otherwise it hosts the worker as the Windows service GallaRiaPxe with
 * one shared client registry.
 */
using System.Runtime.Versioning;
using ValraVia;

[assembly: SupportedOSPlatform("windows")]

// When both flags are given, only this check runs.
if (args.Contains("--selftest", StringComparer.OrdinalIgnoreCase)) {
    ProtocolSelfTest.Run();
    Console.WriteLine("GallaRiaPxe: OK");
    return;
}
if (args.Contains("--integration-selftest", StringComparer.OrdinalIgnoreCase)) {
    await ProtocolIntegrationSelfTest.RunAsync();
    Console.WriteLine("GallaRiaPxe integration: OK");
    return;
}

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(static options => options.ServiceName = "GallaRiaPxe");
builder.Services.AddSingleton<PxeClientRegistry>();
builder.Services.AddHostedService<PxeWorker>();
await builder.Build().RunAsync();
