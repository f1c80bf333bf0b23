/*
 * Drives MacOSWireGuardManager directly, without the HTTP service, through start, status and stop.
 * It checks the per-interface config copy that the manager writes and removes, and that start
 * fails once the client config is gone.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging.Abstractions;
using SyreVo.Platforms.MacOS;
using static SyreVo.Tests.RunningService;

namespace SyreVo.Tests;

/// <summary>
/// The macOS manager, with this machine's wg-quick standing in for macOS's.
/// </summary>
[UnsupportedOSPlatform("windows")]
public class MacOSWireGuardManagerTests
{
    [Fact]
    public async Task StartAndStop_HandWgQuickTheConfigItWrote()
    {
        var paths = new MacOSPaths();
        var manager = new MacOSWireGuardManager(NullLogger<MacOSWireGuardManager>.Instance, "api-key", paths);
        WriteClientConfig(paths.WireguardConfigPath, "127.0.0.2:51820");
        await manager.InitializeAsync();

        Assert.True(await manager.StartTunnelAsync());
        Assert.Contains("Status: Running", await manager.GetTunnelStatusAsync());
        // The whole wg interface list is used as the name, so this assumes the started tunnel is
        // the only interface.
        var interfaceName = Interfaces().Trim();
        Assert.StartsWith("utun", interfaceName);
        var writtenConfig = Path.Combine(paths.BaseDirectory, "wireguard", interfaceName + ".conf");
        // The written copy must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(writtenConfig));

        Assert.True(await manager.StopTunnelAsync());
        Assert.Contains("Status: Stopped", await manager.GetTunnelStatusAsync());
        Assert.False(File.Exists(writtenConfig));
        Assert.Empty(Interfaces().Trim());
        // Stopping a tunnel that is already stopped still returns true.
        Assert.True(await manager.StopTunnelAsync());

        File.Delete(paths.WireguardConfigPath);
        Assert.False(await manager.StartTunnelAsync());
    }
}
