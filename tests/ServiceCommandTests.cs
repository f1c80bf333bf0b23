/*
 * Runs the executable's install, status and uninstall commands, checking the systemd unit file and
 * the service's health at each step.
 */
using static SyreVo.Tests.RunningService;

namespace SyreVo.Tests;

public class ServiceCommandTests
{
    [Fact]
    public async Task InstallStatusAndUninstall_DriveTheSystemdUnit()
    {
        var executable = Paths.ServiceExecutablePath;
        Assert.Contains("NotInstalled", Run(executable, "status").Output);

        Assert.Equal(0, Run(executable, "install").ExitCode);
        Assert.Contains($"ExecStart={executable}", File.ReadAllText(Paths.SystemdServicePath));
        // Here systemd starts the service instead of StartAsync, so the test polls health for up
        // to about 30 seconds.
        await WaitForAsync(IsHealthyAsync);
        Assert.True(await IsHealthyAsync());
        Assert.Contains(": Running", Run(executable, "status").Output);

        Assert.Equal(0, Run(executable, "uninstall").ExitCode);
        Assert.False(File.Exists(Paths.SystemdServicePath));
        // Uninstall must also stop the running service, not only delete the unit.
        Assert.False(await IsHealthyAsync());
        Assert.Contains("NotInstalled", Run(executable, "status").Output);
    }
}
