/*
 * Supplies fixed Linux locations, names and a port for the tunnel service through IPlatformPaths.
 * Most paths are built from BaseDirectory and ServiceDataDirectory, so changing those moves
 * everything derived from them, while the wg-quick path, WireGuard config directory and systemd
 * unit path are absolute.
 */
using SyreVo.Abstractions;

namespace SyreVo.Platforms.Linux;

public class LinuxPaths : IPlatformPaths
{
    public string BaseDirectory => "/opt/melviren";

    public string ServiceDataDirectory => Path.Combine(BaseDirectory, "2025.3.0-Tunnel");

    public string ApiKeyPath => Path.Combine(ServiceDataDirectory, "api_key.txt");

    /// <summary>
    /// Sits in a sibling folder of ServiceDataDirectory, resolving to
    /// /opt/melviren/2025.3.0-Client/token/MelvirenManagedTunnel.conf.
    /// </summary>
    public string WireguardConfigPath => Path.Combine(BaseDirectory, "2025.3.0-Client", "token", "MelvirenManagedTunnel.conf");

    public string LogDirectory => Path.Combine(ServiceDataDirectory, "logs");

    /// <summary>
    /// Resolves to /opt/melviren/2025.3.0-Tunnel/logs/tunnel-service.log.
    /// </summary>
    public string LogFilePath => Path.Combine(LogDirectory, "tunnel-service.log");

    public string WireguardExecutablePath => "/usr/bin/wg-quick";

    public string WireguardTunnelName => "MelvirenTunnel";

    /// <summary>
    /// Matches the stem of the unit file name in SystemdServicePath.
    /// </summary>
    public string WireguardServiceFullName => "melviren-tunnel";

    public string WireguardServiceDisplayName => "Melviren Tunnel";

    public int ApiPort => 28982;

    /// <summary>
    /// Path to systemd service unit file for Linux
    /// </summary>
    public string SystemdServicePath => "/etc/systemd/system/melviren-tunnel.service";

    /// <summary>
    /// Path to the service executable
    /// </summary>
    public string ServiceExecutablePath => Path.Combine(ServiceDataDirectory, "MelvirenTunnelService");

    /// <summary>
    /// WireGuard configuration directory on Linux
    /// </summary>
    public string WireguardConfigDirectory => "/etc/wireguard";
}
