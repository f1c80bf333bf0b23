/*
 * Installs, removes and queries a systemd unit for the tunnel by running sudo and systemctl as
 * child processes. Installing writes the unit file through sudo tee, then reloads the daemon,
 * enables the unit and starts it. It stops at the first step that exits nonzero. Uninstalling runs
 * stop, disable, file removal and reload in that order and ignores exit codes. The status queries
 * run systemctl without sudo and map its exit code or printed state onto the shared ServiceStatus
 * values.
 */
using System.Diagnostics;
using SyreVo.Abstractions;

namespace SyreVo.Platforms.Linux;

/// <summary>
/// Linux service implementation using systemd
/// </summary>
public class LinuxService : IPlatformService
{
    /// <summary>
    /// Linux-specific paths, obtained by casting the abstraction handed to the constructor; it
    /// supplies the executable, base directory and unit file locations.
    /// </summary>
    private readonly LinuxPaths _paths;
    /// <summary>
    /// Unit name passed to every systemctl call; the unit file path comes separately from
    /// _paths.SystemdServicePath, so the file name there must match this name for enable, start and
    /// stop to find the unit.
    /// </summary>
    private const string ServiceName = "melviren-tunnel";

    public LinuxService(IPlatformPaths paths)
    {
        // The cast throws InvalidCastException for any IPlatformPaths that is not LinuxPaths, so
        // this class can only be built with the Linux paths object.
        _paths = (LinuxPaths)paths;
    }

    public string GetServiceName() => ServiceName;

    public string GetServiceDisplayName() => "Melviren Tunnel Service";

    /// <summary>
    /// Returns true only when all four steps (write, reload, enable, start) exit with code 0. A
    /// failure part way leaves the earlier steps in place, and an exception such as sudo not being
    /// found is caught and reported as false.
    /// </summary>
    public async Task<bool> InstallServiceAsync()
    {
        // The unit uses Type=notify, so systemd treats the service as started only after the
        // executable sends a readiness notification. ProtectSystem=strict makes the filesystem
        // read-only for the service, which is why the base directory and the WireGuard directory
        // are listed in ReadWritePaths.
        try
        {
            // Create systemd service file with enhanced configuration
            var serviceContent = $@"[Unit]
Description=Melviren Tunnel Service
After=network-online.target
Wants=network-online.target

[Service]
Type=notify
ExecStart={_paths.ServiceExecutablePath}
Restart=always
RestartSec=10
StandardOutput=journal
StandardError=journal
SyslogIdentifier=melviren-tunnel

# Security hardening
NoNewPrivileges=false
PrivateTmp=true
ProtectSystem=strict
ProtectHome=true
ReadWritePaths={_paths.BaseDirectory}
ReadWritePaths=/etc/wireguard

# Allow CAP_NET_ADMIN for WireGuard operations
AmbientCapabilities=CAP_NET_ADMIN
CapabilityBoundingSet=CAP_NET_ADMIN

[Install]
WantedBy=multi-user.target
";

            // Write service file using sudo
            var writeProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    ArgumentList = { "tee", _paths.SystemdServicePath },
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // Stdin must be closed after writing so tee sees end of input and exits; otherwise
            // WaitForExitAsync would never complete.
            writeProcess.Start();
            await writeProcess.StandardInput.WriteAsync(serviceContent);
            writeProcess.StandardInput.Close();
            await writeProcess.WaitForExitAsync();

            if (writeProcess.ExitCode != 0)
            {
                Console.WriteLine("Failed to write systemd service file");
                return false;
            }

            // Reload systemd daemon
            var reloadProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = "systemctl daemon-reload",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // The reload makes systemd read the newly written unit file; enable and start below
            // would otherwise act on a stale or unknown unit.
            reloadProcess.Start();
            await reloadProcess.WaitForExitAsync();

            if (reloadProcess.ExitCode != 0)
            {
                Console.WriteLine("Failed to reload systemd daemon");
                return false;
            }

            // Enable service
            var enableProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = $"systemctl enable {ServiceName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // Enable only links the unit into multi-user.target for boot-time start; it does not
            // run it, hence the separate start step.
            enableProcess.Start();
            await enableProcess.WaitForExitAsync();

            if (enableProcess.ExitCode != 0)
            {
                Console.WriteLine("Failed to enable service");
                return false;
            }

            // Start service
            var startProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = $"systemctl start {ServiceName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // Because of Type=notify, systemctl start waits for the readiness signal or for the
            // unit to fail before exiting.
            startProcess.Start();
            await startProcess.WaitForExitAsync();

            if (startProcess.ExitCode != 0)
            {
                Console.WriteLine("Failed to start service");
                return false;
            }

            Console.WriteLine($"Service {ServiceName} installed and started successfully");
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception message is printed; the stack trace is dropped.
            Console.WriteLine($"Error installing service: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Exit codes of stop, disable, rm and reload are not checked. Uninstalling a unit that is
    /// already stopped or absent still returns true. Only an exception produces false.
    /// </summary>
    public async Task<bool> UninstallServiceAsync()
    {
        try
        {
            // Stop service
            var stopProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = $"systemctl stop {ServiceName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // The unit is stopped before it is disabled and its file deleted, so systemd still
            // knows the unit while it shuts the process down.
            stopProcess.Start();
            await stopProcess.WaitForExitAsync();

            // Disable service
            var disableProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = $"systemctl disable {ServiceName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            disableProcess.Start();
            await disableProcess.WaitForExitAsync();

            // Remove service file
            if (File.Exists(_paths.SystemdServicePath))
            {
                // Deletion goes through sudo because the unit directory is normally writable only
                // by root.
                var removeProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "sudo",
                        ArgumentList = { "rm", _paths.SystemdServicePath },
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };

                removeProcess.Start();
                await removeProcess.WaitForExitAsync();
            }

            // Reload systemd daemon
            var reloadProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = "systemctl daemon-reload",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // The reload after deletion makes systemd drop the removed unit from its loaded set.
            reloadProcess.Start();
            await reloadProcess.WaitForExitAsync();

            Console.WriteLine($"Service {ServiceName} uninstalled successfully");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error uninstalling service: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Any exit code from systemctl status other than 4 counts as installed, including codes for an
    /// inactive or failed unit. A failure to launch systemctl yields false.
    /// </summary>
    public async Task<bool> IsServiceInstalledAsync()
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "systemctl",
                    Arguments = $"status {ServiceName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            await process.WaitForExitAsync();

            // Exit code 4 means service doesn't exist
            return process.ExitCode != 4;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// systemctl is-active prints one state word. For example, "failed" maps to Stopped, so a
    /// crashed service looks the same as a stopped one. Words not listed, such as "reloading", map
    /// to Unknown.
    /// </summary>
    public async Task<ServiceStatus> GetServiceStatusAsync()
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "systemctl",
                    Arguments = $"is-active {ServiceName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            // Output is read to the end before waiting for exit, so a full pipe cannot block the
            // child while this method waits on it.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();

            var status = output.Trim();
            return status switch
            {
                "active" => ServiceStatus.Running,
                "inactive" => ServiceStatus.Stopped,
                "activating" => ServiceStatus.Starting,
                "deactivating" => ServiceStatus.Stopping,
                "failed" => ServiceStatus.Stopped,
                _ => ServiceStatus.Unknown
            };
        }
        catch
        {
            // Launch or read errors are reported as Unknown rather than thrown.
            return ServiceStatus.Unknown;
        }
    }
}
