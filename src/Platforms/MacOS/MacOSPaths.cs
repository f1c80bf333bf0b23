/*
 * Fixed macOS locations for the tunnel service; the data, key and log paths are built from
 * BaseDirectory with Path.Combine, so changing it moves them, while the wg-quick path is absolute.
 */
using SyreVo.Abstractions;

namespace SyreVo.Platforms.MacOS;

public class MacOSPaths : IPlatformPaths
{
    public string BaseDirectory => "/Library/Application Support/Melviren";

    public string ServiceDataDirectory => Path.Combine(BaseDirectory, "2025.3.0-Tunnel");

    public string ApiKeyPath => Path.Combine(ServiceDataDirectory, "api_key.txt");

    /// <summary>
    /// Lives under a sibling Client folder of BaseDirectory, not under ServiceDataDirectory.
    /// </summary>
    public string WireguardConfigPath => Path.Combine(BaseDirectory, "2025.3.0-Client", "token", "MelvirenManagedTunnel.conf");

    public string LogDirectory => Path.Combine(ServiceDataDirectory, "logs");

    public string LogFilePath => Path.Combine(LogDirectory, "tunnel-service.log");

    public string WireguardExecutablePath => "/usr/local/bin/wg-quick";

    public string WireguardTunnelName => "MelvirenTunnel";

    public string WireguardServiceFullName => "melviren-tunnel";

    public string WireguardServiceDisplayName => "Melviren Tunnel";

    public int ApiPort => 28982;
}
