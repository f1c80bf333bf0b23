/*
 * Starts the published Linux service executable as a child process, waits for its health route,
 * and gives tests an HttpClient that sends the API key the service wrote to disk. Static helpers
 * run command-line tools, list WireGuard interfaces and write client configs. All tests share one
 * port, path set and tunnel name, so parallel test runs are turned off.
 */
using System.Diagnostics;
using SyreVo.Platforms.Linux;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreVo.Tests;

/// <summary>
/// The published service, started as its own process as a user starts it, and the commands the tests check it with.
/// </summary>
public sealed class RunningService : IAsyncDisposable
{
    public static readonly LinuxPaths Paths = new();
    public static readonly Uri BaseAddress = new($"http://localhost:{Paths.ApiPort}");

    private readonly Process _process;

    private RunningService(Process process, string apiKey)
    {
        _process = process;
        Client = new HttpClient { BaseAddress = BaseAddress };
        Client.DefaultRequestHeaders.Add("X-API-Key", apiKey);
    }

    public HttpClient Client { get; }

    public static async Task<RunningService> StartAsync(params (string Name, string Value)[] environment)
    {
        var startInfo = new ProcessStartInfo(Paths.ServiceExecutablePath);
        foreach (var (name, value) in environment)
            startInfo.Environment[name] = value;
        var process = Process.Start(startInfo)!;
        // Polling stops as soon as the process exits, so a crash at start fails the next assertion
        // at once instead of waiting out the timeout.
        await WaitForAsync(async () => process.HasExited || await IsHealthyAsync());
        Assert.False(process.HasExited, "the service exited at start");
        // The key file is read only after the service answers health, by which time it is expected
        // to exist.
        return new RunningService(process, File.ReadAllText(Paths.ApiKeyPath));
    }

    /// <summary>Ends the service with SIGTERM, as the service manager does, and waits for it to exit.</summary>
    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
            Run("kill", "-TERM", _process.Id.ToString());
        await _process.WaitForExitAsync();
        Client.Dispose();
    }

    public static async Task<bool> IsHealthyAsync()
    {
        // This client carries no API key, so the health route must answer without one.
        using var client = new HttpClient { BaseAddress = BaseAddress };
        try
        {
            return (await client.GetAsync("/health")).IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            // A refused connection, while the service is starting or after it has stopped, counts
            // as unhealthy.
            return false;
        }
    }

    public static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // At most 150 checks 200 ms apart, about 30 seconds; on timeout it returns quietly and
        // callers assert afterwards.
        for (var attempt = 0; attempt < 150 && !await condition(); attempt++)
            await Task.Delay(200);
    }

    public static (int ExitCode, string Output) Run(string fileName, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true })!;
        // Reading all output before WaitForExit keeps a child that fills the pipe from blocking
        // forever; standard error is not captured.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static string Interfaces() => Run("wg", "show", "interfaces").Output;

    /// <summary>Writes a client config with fresh keys and one peer for each endpoint.</summary>
    public static void WriteClientConfig(string path, params string[] endpoints)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var config = $"[Interface]\nPrivateKey = {Run("wg", "genkey").Output.Trim()}\nAddress = 10.99.0.2/32\n";
        for (var i = 0; i < endpoints.Length; i++)
        {
            // A shell is needed for the pipe; only the public key of a throwaway private key is
            // kept.
            var publicKey = Run("sh", "-c", "wg genkey | wg pubkey").Output.Trim();
            // Peer i gets AllowedIPs 10.99.1.(i+1)/32, so three endpoints get .1, .2 and .3.
            config += $"\n[Peer]\nPublicKey = {publicKey}\nEndpoint = {endpoints[i]}\nAllowedIPs = 10.99.1.{i + 1}/32\n";
        }
        File.WriteAllText(path, config);
    }
}
