/*
 * Tests the tunnel HTTP API of a freshly started service process. It covers the key check on
 * tunnel routes, start and stop against the real WireGuard interface, the error replies when the
 * client config is missing, the paths route, and teardown on SIGTERM.
 */
using System.Net;
using System.Net.Http.Json;
using static SyreVo.Tests.RunningService;

namespace SyreVo.Tests;

public class TunnelApiTests
{
    [Fact]
    public async Task Health_IsOpen_AndTheTunnelApiRefusesAMissingOrWrongKey()
    {
        await using var service = await StartAsync();
        // A separate client without the service's key, so each request below shows what a caller
        // without the key gets.
        using var client = new HttpClient { BaseAddress = BaseAddress };

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/tunnel/status")).StatusCode);
        client.DefaultRequestHeaders.Add("X-API-Key", "wrong-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/tunnel/status")).StatusCode);
    }

    [Fact]
    public async Task StartAndStop_BringTheInterfaceUpAndTakeItDown()
    {
        WriteClientConfig(Paths.WireguardConfigPath, "127.0.0.2:51820");
        await using var service = await StartAsync();

        Assert.Equal(HttpStatusCode.OK, (await service.Client.PostAsync("/api/tunnel/start", null)).StatusCode);
        Assert.Contains(Paths.WireguardTunnelName, Interfaces());
        Assert.Contains("Status: Running", await service.Client.GetStringAsync("/api/tunnel/status"));

        Assert.Equal(HttpStatusCode.OK, (await service.Client.PostAsync("/api/tunnel/stop", null)).StatusCode);
        Assert.DoesNotContain(Paths.WireguardTunnelName, Interfaces());
        Assert.Contains("Status: Stopped", await service.Client.GetStringAsync("/api/tunnel/status"));
    }

    [Fact]
    public async Task StartAndReload_WithoutAClientConfig_Fail()
    {
        // File.Delete throws when the directory is missing but not when only the file is, so the
        // directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.WireguardConfigPath)!);
        File.Delete(Paths.WireguardConfigPath);
        // The service must start and pass health even without a client config; only start and
        // reload fail.
        await using var service = await StartAsync();

        var start = await service.Client.PostAsync("/api/tunnel/start", null);
        Assert.Equal(HttpStatusCode.InternalServerError, start.StatusCode);
        Assert.Contains("Failed to start tunnel", await start.Content.ReadAsStringAsync());

        var reload = await service.Client.PostAsync("/api/tunnel/reload", null);
        Assert.Equal(HttpStatusCode.InternalServerError, reload.StatusCode);
        Assert.Contains("Failed to reload configuration", await reload.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Paths_NameTheApiKeyClientConfigAndLog()
    {
        await using var service = await StartAsync();

        // The route answers with a JSON object that maps names to path strings.
        var paths = await service.Client.GetFromJsonAsync<Dictionary<string, string>>("/api/tunnel/paths");
        Assert.Equal(Paths.ApiKeyPath, paths!["apiKeyPath"]);
        Assert.Equal(Paths.WireguardConfigPath, paths["wireguardConfigPath"]);
        Assert.Equal(Paths.LogFilePath, paths["logFilePath"]);
    }

    [Fact]
    public async Task Sigterm_WhileTheTunnelIsUp_TakesTheInterfaceDown()
    {
        WriteClientConfig(Paths.WireguardConfigPath, "127.0.0.2:51820");
        // No await using here, because DisposeAsync is called explicitly to send SIGTERM before
        // the final check.
        var service = await StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await service.Client.PostAsync("/api/tunnel/start", null)).StatusCode);

        await service.DisposeAsync();
        // The tunnel is never stopped through the API, so the interface must be removed by the
        // service's own shutdown.
        Assert.DoesNotContain(Paths.WireguardTunnelName, Interfaces());
    }
}
