/*
 * Posts to the reload route of a separately started service process and checks how endpoint host
 * names in the client config get resolved, and that two concurrent reloads both succeed.
 */
using System.Diagnostics;
using System.Net;
using static SyreVo.Tests.RunningService;

namespace SyreVo.Tests;

public class ReloadTests
{
    [Fact]
    public async Task Reload_ResolvesEndpointHostNamesThroughTheConfiguredDnsServer()
    {
        // A local dnsmasq on port 53535 answers only its own records: one host name with an
        // address and a second name that is a CNAME for it.
        using var dnsmasq = Process.Start("dnsmasq", [
            "--keep-in-foreground", "--conf-file=/dev/null", "--no-resolv", "--no-hosts",
            "--listen-address=127.0.0.1", "--bind-interfaces", "--port=53535",
            "--host-record=vpn.melviren.test,127.0.0.5", "--cname=alias.melviren.test,vpn.melviren.test"])!;
        try
        {
            // The three peers cover a name, an address that needs no lookup, and the CNAME alias.
            WriteClientConfig(Paths.WireguardConfigPath, "vpn.melviren.test:51820", "127.0.0.3:51821", "alias.melviren.test:51822");
            await using var service = await StartAsync(("MELVIREN_DNS_SERVER", "127.0.0.1:53535"));

            var reload = await service.Client.PostAsync("/api/tunnel/reload", null);
            Assert.Equal(HttpStatusCode.OK, reload.StatusCode);
            Assert.Contains("Configuration reloaded", await reload.Content.ReadAsStringAsync());

            var config = File.ReadAllText(Paths.WireguardConfigPath);
            // The file is rewritten with the resolved address in place of the name, and the port
            // is kept.
            Assert.Contains("Endpoint = 127.0.0.5:51820", config);
            Assert.DoesNotContain("vpn.melviren.test", config);
            Assert.Contains("Endpoint = 127.0.0.3:51821", config);
            Assert.Contains("Endpoint = 127.0.0.5:51822", config);
            // wg show reads the live interface, so this checks the running tunnel as well as the
            // file.
            Assert.Contains("127.0.0.5:51820", Run("wg", "show", Paths.WireguardTunnelName, "endpoints").Output);
        }
        finally
        {
            // Killed in finally so the DNS server does not outlive a failed assertion.
            dnsmasq.Kill();
        }
    }

    [Fact]
    public async Task Reload_TwoAtOnce_BothRestartTheTunnel()
    {
        WriteClientConfig(Paths.WireguardConfigPath, "127.0.0.3:51821");
        await using var service = await StartAsync();

        var reloads = await Task.WhenAll(
            service.Client.PostAsync("/api/tunnel/reload", null),
            service.Client.PostAsync("/api/tunnel/reload", null));

        Assert.All(reloads, reload => Assert.Equal(HttpStatusCode.OK, reload.StatusCode));
        // No start call comes before the reloads, so a listed interface shows that reload brings
        // the tunnel up.
        Assert.Contains(Paths.WireguardTunnelName, Interfaces());
    }
}
