namespace SyreVo.Abstractions;

/// <summary>
/// Abstraction for WireGuard management operations
/// </summary>
public interface IWireGuardManager
{
    Task InitializeAsync();
    Task<string> GetTunnelStatusAsync();
    Task<bool> StartTunnelAsync();
    Task<bool> StopTunnelAsync();
    Task<bool> ReloadConfigurationAsync();
    /// <summary>
    /// Unlike StopTunnelAsync, this returns no success flag to the caller.
    /// </summary>
    Task StopTunnelDirectlyAsync();
}
