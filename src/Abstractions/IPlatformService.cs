namespace SyreVo.Abstractions;

/// <summary>
/// Platform-specific service operations
/// </summary>
public interface IPlatformService
{
    Task<bool> InstallServiceAsync();
    Task<bool> UninstallServiceAsync();
    Task<bool> IsServiceInstalledAsync();
    Task<ServiceStatus> GetServiceStatusAsync();
    string GetServiceName();
    string GetServiceDisplayName();
}

/// <summary>
/// Service status enumeration
/// </summary>
public enum ServiceStatus
{
    /// <summary>
    /// Distinct from Stopped, so a status query can report an absent service without a separate
    /// install check.
    /// </summary>
    NotInstalled,
    Stopped,
    Starting,
    Running,
    Stopping,
    Unknown
}
