namespace SyreVo.Tests;

public class AppPathsTests
{
    [Fact]
    public void JavaScriptConfig_NamesTheApiEndpointsAndTheClientPaths()
    {
        var api = AppPaths.GetJavaScriptApiConfig();
        Assert.Contains("baseUrl: 'http://localhost:28982'", api);
        foreach (var endpoint in new[] { "status", "start", "stop", "reload", "paths" })
            Assert.Contains($"{endpoint}: '/api/tunnel/{endpoint}'", api);

        var paths = AppPaths.GetJavaScriptPaths();
        Assert.Contains($"apiKeyPath: '{AppPaths.ApiKeyPath}'", paths);
        Assert.Contains($"wireguardConfigPath: '{AppPaths.WireguardConfigPath}'", paths);
    }
}
