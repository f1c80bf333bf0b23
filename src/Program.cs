/*
 * Chooses the platform paths, then on Linux handles the install, uninstall and status commands and
 * exits with 0 or 1. Otherwise it creates the log directory, generates a per-run API key shared by
 * the WireGuard manager and the API server, and runs the host until shutdown. After that it stops
 * the tunnel if the API server last reported that it should be up.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SyreVo;
using SyreVo.Abstractions;
using SyreVo.Platforms.Linux;
using SyreVo.Platforms.MacOS;

IPlatformPaths paths = OperatingSystem.IsMacOS() ? new MacOSPaths() : new LinuxPaths();

// With no arguments FirstOrDefault gives null, which matches no pattern, so the service path runs.
if (OperatingSystem.IsLinux() && args.FirstOrDefault() is "install" or "uninstall" or "status")
{
    IPlatformService service = new LinuxService(paths);
    if (args[0] == "install")
        return await service.InstallServiceAsync() ? 0 : 1;
    if (args[0] == "uninstall")
        return await service.UninstallServiceAsync() ? 0 : 1;
    var status = await service.IsServiceInstalledAsync() ? await service.GetServiceStatusAsync() : ServiceStatus.NotInstalled;
    Console.WriteLine($"{service.GetServiceDisplayName()} ({service.GetServiceName()}): {status}");
    return 0;
}

Directory.CreateDirectory(paths.LogDirectory);

// The 32 random bytes become 64 hex characters.
var apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
var tunnelShouldBeUp = false;

using var host = Host.CreateDefaultBuilder(args)
    .UseSystemd()
    .ConfigureLogging(logging => logging.AddFile(paths.LogFilePath))
    .ConfigureServices(services =>
    {
        services.AddSingleton<IWireGuardManager>(provider => OperatingSystem.IsMacOS()
            ? ActivatorUtilities.CreateInstance<MacOSWireGuardManager>(provider, apiKey, paths)
            : ActivatorUtilities.CreateInstance<LinuxWireGuardManager>(provider, apiKey, paths));
        services.AddHostedService(provider =>
        {
            var apiServer = ActivatorUtilities.CreateInstance<ApiServer>(provider, apiKey, paths);
            apiServer.SetTunnelStateCallback(shouldBeUp => tunnelShouldBeUp = shouldBeUp);
            return apiServer;
        });
    })
    .Build();

var wireGuardManager = host.Services.GetRequiredService<IWireGuardManager>();
// Initialized before StartAsync so it is ready before the hosted API server starts.
await wireGuardManager.InitializeAsync();

await host.StartAsync();
await host.WaitForShutdownAsync();

if (tunnelShouldBeUp)
    await wireGuardManager.StopTunnelDirectlyAsync();

return 0;
