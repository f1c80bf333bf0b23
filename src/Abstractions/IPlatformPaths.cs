/*
 * Declares the directories, file paths, WireGuard tunnel and service names, and API port that each
 * platform supplies, so shared code can read them without platform checks.
 */
namespace SyreVo.Abstractions;

/// <summary>
/// Abstraction for platform-specific file paths
/// </summary>
public interface IPlatformPaths
{
    string BaseDirectory { get; }
    string ServiceDataDirectory { get; }
    string ApiKeyPath { get; }
    string WireguardConfigPath { get; }
    string LogDirectory { get; }
    string LogFilePath { get; }
    string WireguardExecutablePath { get; }
    string WireguardTunnelName { get; }
    string WireguardServiceFullName { get; }
    string WireguardServiceDisplayName { get; }
    int ApiPort { get; }
}
