/*
 * Checks the text AppPaths generates for a JavaScript client: the API base address, one route per
 * tunnel action, and the key and client config paths, which must sit under the machine-wide
 * application data folder.
 */
namespace SyreVo.Tests;

public class AppPathsTests
{
    [Fact]
    public void JavaScriptConfig_NamesTheApiEndpointsAndTheClientPaths()
    {
        var api = AppPaths.GetJavaScriptApiConfig();
        Assert.Contains("baseUrl: 'http://localhost:28982'", api);
        // Each name maps to a route ending in that same name, e.g. "stop: '/api/tunnel/stop'".
        foreach (var endpoint in new[] { "status", "start", "stop", "reload", "paths" })
            Assert.Contains($"{endpoint}: '/api/tunnel/{endpoint}'", api);

        // In the machine's application data, not in the documents that every user may write
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppPaths.ApiKeyPath);
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppPaths.WireguardConfigPath);

        var paths = AppPaths.GetJavaScriptPaths();
        Assert.Contains($"apiKeyPath: '{AppPaths.ApiKeyPath}'", paths);
        Assert.Contains($"wireguardConfigPath: '{AppPaths.WireguardConfigPath}'", paths);
    }
}
