using Microsoft.Extensions.Logging.Abstractions;
using SyreVo.Platforms.MacOS;
using static SyreVo.Tests.RunningService;

namespace SyreVo.Tests;

/// <summary>
/// The macOS manager, with this machine's wg-quick standing in for macOS's.
/// </summary>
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
        var interfaceName = Interfaces().Trim();
        Assert.StartsWith("utun", interfaceName);
        var writtenConfig = Path.Combine(paths.BaseDirectory, "wireguard", interfaceName + ".conf");
        Assert.True(File.Exists(writtenConfig));

        Assert.True(await manager.StopTunnelAsync());
        Assert.Contains("Status: Stopped", await manager.GetTunnelStatusAsync());
        Assert.False(File.Exists(writtenConfig));
        Assert.Empty(Interfaces().Trim());

        File.Delete(paths.WireguardConfigPath);
        Assert.False(await manager.StartTunnelAsync());
    }
}
