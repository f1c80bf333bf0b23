/*
 * Controls a WireGuard tunnel on macOS by running the wg-quick, wg, ifconfig and rm command-line
 * tools as child processes. Starting picks a free utunN name, writes a copy of the configured
 * tunnel config named after it, and brings it up with wg-quick. A successful start records the
 * interface name and copy path in two small files under the service data directory. Both stop
 * methods read those records back to tell wg-quick which tunnel to take down, then delete the copy
 * and the records. Initialize, status, start and stop are serialized through the base class
 * semaphore, and start and stop also set a shared in-progress flag under a lock; the direct stop
 * uses neither.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using SyreVo.Abstractions;
using SyreVo.Core;
using Microsoft.Extensions.Logging;

namespace SyreVo.Platforms.MacOS;

[UnsupportedOSPlatform("windows")]
public class MacOSWireGuardManager : WireGuardManagerBase
{
    private readonly MacOSPaths _macPaths;
    /// <summary>
    /// Set by InitializeAsync only when a wg-quick binary exists at one of the probed locations;
    /// while it is null, GetWgQuickPath falls back to the configured executable path.
    /// </summary>
    private string? _detectedWgQuickPath;

    public MacOSWireGuardManager(ILogger<MacOSWireGuardManager> logger, string apiKey, IPlatformPaths paths)
        : base(logger, apiKey, paths)
    {
        // The cast throws InvalidCastException if the supplied paths object is not a MacOSPaths,
        // so this manager must be built with the macOS path implementation.
        _macPaths = (MacOSPaths)paths;
    }

    public override async Task InitializeAsync()
    {
        // Waits with no timeout, unlike start and stop, so initialization queues behind any
        // running operation.
        await _operationSemaphore.WaitAsync();
        try
        {
            _logger.LogInformation("Initializing WireGuard tunnel on macOS...");

            // Check if WireGuard is installed
            string? wgQuickPath = null;
            string[] possiblePaths = [
                "/usr/local/bin/wg-quick",
                "/opt/homebrew/bin/wg-quick",
                "/usr/bin/wg-quick"
            ];
            
            // The first existing path wins, in array order; later locations are not checked once
            // one is found.
            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    wgQuickPath = path;
                    break;
                }
            }

            if (string.IsNullOrEmpty(wgQuickPath))
            {
                _logger.LogWarning("WireGuard tools not found. Please install WireGuard using: brew install wireguard-tools");
            }
            else
            {
                _logger.LogInformation("WireGuard tools found at: {Path}", wgQuickPath);
                _detectedWgQuickPath = wgQuickPath;
            }

            // Check tunnel status
            var status = await GetTunnelStatusInternalAsync();
            // The status is only logged; initialization never starts or stops the tunnel.
            _logger.LogInformation("Current tunnel status: {Status}", status);
        }
        finally
        {
            _operationSemaphore.Release();
        }
    }

    private string GetWgQuickPath()
    {
        return _detectedWgQuickPath ?? _paths.WireguardExecutablePath;
    }

    public override async Task<string> GetTunnelStatusAsync()
    {
        await _operationSemaphore.WaitAsync();
        try
        {
            var status = await GetTunnelStatusInternalAsync();
            // Builds a three-line report: the tunnel name, Running, Stopped or Unknown from the
            // internal check, and the local time the report was made.
            return $"Tunnel: {_paths.WireguardTunnelName}\n" +
                   $"Status: {status}\n" +
                   $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting tunnel status");
            // Exceptions from the status check come back as a message rather than being thrown.
            return $"Error getting status: {ex.Message}";
        }
        finally
        {
            _operationSemaphore.Release();
        }
    }

    public override async Task<bool> StartTunnelAsync()
    {
        // Gives up after 20 seconds and returns false without touching the flag or the semaphore;
        // this check sits before the try so the finally releases the semaphore only when it was
        // acquired.
        var acquired = await _operationSemaphore.WaitAsync(TimeSpan.FromSeconds(20));
        if (!acquired)
        {
            _logger.LogWarning("Another API operation is already in progress. Skipping start tunnel request.");
            return false;
        }

        try
        {
            lock (_lockObject)
            {
                // Second guard: the flag is shared with stop under _lockObject, so a start is
                // refused while it is set.
                if (_isOperationInProgress)
                {
                    _logger.LogWarning("Another API operation is already in progress. Skipping start tunnel request.");
                    return false;
                }
                _isOperationInProgress = true;
            }

            _logger.LogInformation("Starting WireGuard tunnel on macOS");

            // Check if config exists
            var configPath = _paths.WireguardConfigPath;
            // A missing source config ends the attempt with false before any interface is chosen
            // or any file is written; the finally still clears the flag and releases the
            // semaphore.
            if (!File.Exists(configPath))
            {
                _logger.LogError("Configuration file not found at {Path}", configPath);
                return false;
            }

            // Check if tunnel is already running
            var currentStatus = await GetTunnelStatusInternalAsync();
            // An already running tunnel returns true without rewriting the copy or touching the
            // saved interface records.
            if (currentStatus == "Running")
            {
                _logger.LogInformation("WireGuard tunnel is already running");
                return true;
            }
            
            // Read the config file to get the configuration
            var configContent = await File.ReadAllTextAsync(configPath);
            
            // Find an available interface name (utun interfaces)
            var interfaceName = await FindAvailableInterfaceAsync();
            _logger.LogInformation("Using interface name: {InterfaceName}", interfaceName);
            
            // Config file is named after the interface
            var configDir = "/Library/Application Support/Melviren/wireguard";
            // A failure to create the directory is ignored here and surfaces later as an exception
            // from the write, which the catch below handles.
            try { Directory.CreateDirectory(configDir); } catch { }
            // wg-quick takes the interface name from the config file's base name, so interface
            // utun99 gives utun99.conf and the tunnel comes up as utun99.
            var standardConfigPath = Path.Combine(configDir, $"{interfaceName}.conf");
            
            try
            {
                // Copy the config to a standard location with the correct interface name, readable by its owner alone: it holds the private key
                File.Delete(standardConfigPath); // a copy left by an earlier run would keep its mode
                await using (var writer = new StreamWriter(standardConfigPath, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                {
                    await writer.WriteAsync(configContent);
                }
                _logger.LogInformation("Config written to: {Path}", standardConfigPath);
                
                // Bring the interface up with wg-quick
                var startProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = GetWgQuickPath(),
                        ArgumentList = { "up", standardConfigPath },
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };

                // Stdout is read to the end, then stderr, and both before waiting for exit, so the
                // exit code is checked only after the process has closed its output.
                startProcess.Start();
                
                var output = await startProcess.StandardOutput.ReadToEndAsync();
                var error = await startProcess.StandardError.ReadToEndAsync();
                
                await startProcess.WaitForExitAsync();

                if (startProcess.ExitCode == 0)
                {
                    _logger.LogInformation("WireGuard tunnel started successfully");
                    // Only exit code 0 counts as success, and the interface records are written
                    // only on this path, so a failed start leaves any earlier records as they
                    // were.
                    _logger.LogDebug("Output: {Output}", output);
                    
                    // Persist interface name and config path for later control/teardown
                    await SaveInterfaceInfoAsync(interfaceName, standardConfigPath);
                    // Returns true even if saving the records failed, because
                    // SaveInterfaceInfoAsync logs and swallows its own errors; stop then falls
                    // back to the interface name wg reports.
                    return true;
                }
                else
                {
                    _logger.LogError("Failed to start tunnel. Exit code: {Code}", startProcess.ExitCode);
                    _logger.LogError("Error: {Error}", error);
                    _logger.LogDebug("Output: {Output}", output);
                    
                    // Clean up config file on failure
                    var cleanup = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "rm",
                            ArgumentList = { "-f", standardConfigPath },
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    // The rm runs without output redirection and its exit code is not checked;
                    // false is returned either way.
                    cleanup.Start();
                    await cleanup.WaitForExitAsync();
                    return false;
                }
            }
            catch (Exception)
            {
                // Clean up config file on exception
                try
                {
                    // Failures while writing the copy, starting wg-quick or waiting land here: the
                    // copy is removed on a best-effort basis, cleanup errors are swallowed, and
                    // the original exception is rethrown to the outer catch, which logs it and
                    // returns false.
                    var cleanup = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "rm",
                            ArgumentList = { "-f", standardConfigPath },
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    cleanup.Start();
                    await cleanup.WaitForExitAsync();
                }
                catch { }
                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start WireGuard tunnel");
            return false;
        }
        finally
        {
            // Runs on every path after the semaphore was acquired, including the early returns
            // above, clearing the flag before the semaphore is released.
            lock (_lockObject)
            {
                _isOperationInProgress = false;
            }
            _operationSemaphore.Release();
        }
    }

    public override async Task<bool> StopTunnelAsync()
    {
        var acquired = await _operationSemaphore.WaitAsync(TimeSpan.FromSeconds(20));
        if (!acquired)
        {
            _logger.LogWarning("Another API operation is already in progress. Skipping stop tunnel request.");
            return false;
        }

        try
        {
            lock (_lockObject)
            {
                if (_isOperationInProgress)
                {
                    _logger.LogWarning("Another API operation is already in progress. Skipping stop tunnel request.");
                    return false;
                }
                _isOperationInProgress = true;
            }

            _logger.LogInformation("Stopping WireGuard tunnel on macOS");

            // Find the actual interface name
            var interfaceName = await GetInterfaceNameAsync();
            // An empty name means neither the saved record nor wg show interfaces gave an
            // interface; this counts as already stopped and returns true.
            if (string.IsNullOrEmpty(interfaceName))
            {
                _logger.LogWarning("No active WireGuard interface found");
                return true; // Already stopped
            }

            // wg-quick down gets the saved copy path when one was recorded, otherwise the bare
            // interface name such as utun99.
            var stopProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = GetWgQuickPath(),
                    ArgumentList = { "down", await GetSavedConfigPathAsync() ?? interfaceName },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            stopProcess.Start();
            
            var output = await stopProcess.StandardOutput.ReadToEndAsync();
            var error = await stopProcess.StandardError.ReadToEndAsync();
            
            await stopProcess.WaitForExitAsync();

            if (stopProcess.ExitCode == 0)
            {
                _logger.LogInformation("WireGuard tunnel stopped successfully");
                
                // Clean up the temporary config file we created
                var configPath = await GetSavedConfigPathAsync();
                // The path is read again from the record, and the File.Exists check skips rm when
                // the copy is already gone.
                if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath))
                {
                    try
                    {
                        var cleanup = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "rm",
                                ArgumentList = { "-f", configPath },
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                        };
                        cleanup.Start();
                        await cleanup.WaitForExitAsync();
                        _logger.LogInformation("Cleaned up config file: {Path}", configPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Failed to clean up config file: {Error}", ex.Message);
                    }
                }
                
                // Clean up interface info file
                await ClearInterfaceNameAsync();
                // Both records are removed before returning, so later lookups fall back to asking
                // wg for its interfaces.
                return true;
            }
            else
            {
                // On failure the saved records and the config copy are kept, so a later stop can
                // use them again.
                _logger.LogError("Failed to stop tunnel. Exit code: {Code}", stopProcess.ExitCode);
                _logger.LogError("Error: {Error}", error);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop WireGuard tunnel");
            return false;
        }
        finally
        {
            lock (_lockObject)
            {
                _isOperationInProgress = false;
            }
            _operationSemaphore.Release();
        }
    }

    /// <summary>
    /// Stops the tunnel without taking the semaphore or the in-progress flag, so it can run while
    /// another operation holds them; errors are logged and swallowed, and no success value is
    /// returned.
    /// </summary>
    public override async Task StopTunnelDirectlyAsync()
    {
        _logger.LogInformation("Attempting to stop WireGuard tunnel directly on macOS");

        try
        {
            var interfaceName = await GetInterfaceNameAsync();
            if (!string.IsNullOrEmpty(interfaceName))
            {
                // Output is not redirected here, so wg-quick's messages go to this process's own
                // streams instead of being read.
                var stopProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = GetWgQuickPath(),
                        ArgumentList = { "down", await GetSavedConfigPathAsync() ?? interfaceName },
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                stopProcess.Start();
                await stopProcess.WaitForExitAsync();

                // A nonzero exit leaves the records and the copy in place, with no log entry.
                if (stopProcess.ExitCode == 0)
                {
                    _logger.LogInformation("WireGuard tunnel stopped directly");
                    
                    // Clean up the temporary config file
                    var configPath = await GetSavedConfigPathAsync();
                    if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath))
                    {
                        try
                        {
                            var cleanup = new Process
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    FileName = "rm",
                                    ArgumentList = { "-f", configPath },
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                }
                            };
                            cleanup.Start();
                            await cleanup.WaitForExitAsync();
                        }
                        catch { }
                    }
                    
                    await ClearInterfaceNameAsync();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop WireGuard tunnel directly");
        }
    }

    /// <summary>
    /// Returns one of three strings: Running, Stopped, or Unknown if starting wg or reading its
    /// output throws.
    /// </summary>
    private async Task<string> GetTunnelStatusInternalAsync()
    {
        try
        {
            // Check if wg command shows our interface
            // On macOS, wg needs sudo to check status of root-owned interfaces
            // So we'll check if any WireGuard interfaces exist
            var wgProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "wg",
                    Arguments = "show",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            wgProcess.Start();
            var output = await wgProcess.StandardOutput.ReadToEndAsync();
            await wgProcess.WaitForExitAsync();

            // If we can see the interface, it's running
            if (wgProcess.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                // Find the interface name (it might be utun9 or similar)
                var interfaceName = await GetInterfaceNameAsync();
                // Running requires wg show to exit 0 with non-empty output and the recorded or
                // first listed interface name to appear in that output; any other outcome is
                // Stopped.
                if (!string.IsNullOrEmpty(interfaceName) && output.Contains(interfaceName))
                {
                    return "Running";
                }
            }

            return "Stopped";
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Prefers the interface.name record written by a successful start; without it, asks wg for its
    /// interfaces and takes the first. Returns an empty string when neither gives a name or any
    /// step throws.
    /// </summary>
    private async Task<string> GetInterfaceNameAsync()
    {
        try
        {
            // First try to read from saved interface file
            var interfaceFile = Path.Combine(_paths.ServiceDataDirectory, "interface.name");
            if (File.Exists(interfaceFile))
            {
                // The file content is returned exactly as written, with no trimming.
                return await File.ReadAllTextAsync(interfaceFile);
            }

            // Fall back to checking active WireGuard interfaces
            var wgProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "wg",
                    Arguments = "show interfaces",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            wgProcess.Start();
            var output = await wgProcess.StandardOutput.ReadToEndAsync();
            await wgProcess.WaitForExitAsync();

            if (wgProcess.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                // Take the first interface found
                var interfaces = output.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (interfaces.Length > 0)
                {
                    // wg show interfaces prints names separated by spaces, so output "utun99
                    // utun5" gives utun99.
                    return interfaces[0];
                }
            }
        }
        catch { }

        // No WireGuard interface found
        return string.Empty;
    }

    /// <summary>
    /// Records the first interface listed by wg show interfaces in interface.name, creating the
    /// directory first; unlike SaveInterfaceInfoAsync it writes no config path, and every error is
    /// swallowed.
    /// </summary>
    private async Task SaveInterfaceNameAsync()
    {
        try
        {
            var interfaceFile = Path.Combine(_paths.ServiceDataDirectory, "interface.name");
            Directory.CreateDirectory(_paths.ServiceDataDirectory);

            // Try to detect and save the actual interface name
            var wgProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "wg",
                    Arguments = "show interfaces",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            wgProcess.Start();
            var output = await wgProcess.StandardOutput.ReadToEndAsync();
            await wgProcess.WaitForExitAsync();

            if (wgProcess.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                var interfaces = output.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (interfaces.Length > 0)
                {
                // Nothing is written when wg fails or lists no interfaces, so any existing record
                // stays unchanged.
                await File.WriteAllTextAsync(interfaceFile, interfaces[0]);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Deletes both records written by SaveInterfaceInfoAsync; one try covers both, so a failure
    /// deleting the name file also skips the config file.
    /// </summary>
    private async Task ClearInterfaceNameAsync()
    {
        try
        {
            var interfaceFile = Path.Combine(_paths.ServiceDataDirectory, "interface.name");
            if (File.Exists(interfaceFile))
            {
                File.Delete(interfaceFile);
            }
            
            var configFile = Path.Combine(_paths.ServiceDataDirectory, "interface.config");
            if (File.Exists(configFile))
            {
                File.Delete(configFile);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the highest-numbered utunN, counting down from 99, that ifconfig -l does not list;
    /// if only utun0 to utun3 exist it returns utun99, and if all 100 names are taken it still
    /// returns utun99.
    /// </summary>
    private async Task<string> FindAvailableInterfaceAsync()
    {
        try
        {
            // Check what utun interfaces are currently in use
            var ifconfigProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ifconfig",
                    Arguments = "-l",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            ifconfigProcess.Start();
            var output = await ifconfigProcess.StandardOutput.ReadToEndAsync();
            await ifconfigProcess.WaitForExitAsync();

            // Candidates are compared against whole entries of this split list, not substrings of
            // the raw output.
            var usedInterfaces = output.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            
            // Find first available utun interface (starting from utun99 going down)
            for (int i = 99; i >= 0; i--)
            {
                var candidate = $"utun{i}";
                if (!usedInterfaces.Contains(candidate))
                {
                    return candidate;
                }
            }
            
            // If none available, just use utun99 and let wg-quick handle it
            return "utun99";
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Failed to find available interface: {ex.Message}. Using utun99.");
            // A failure to run ifconfig also yields utun99.
            return "utun99";
        }
    }

    /// <summary>
    /// Writes the interface name and the config copy path to separate files; the second write is
    /// skipped if the first throws, and errors are logged rather than thrown so a started tunnel is
    /// still reported as started.
    /// </summary>
    private async Task SaveInterfaceInfoAsync(string interfaceName, string configPath)
    {
        try
        {
            Directory.CreateDirectory(_paths.ServiceDataDirectory);
            
            var interfaceFile = Path.Combine(_paths.ServiceDataDirectory, "interface.name");
            await File.WriteAllTextAsync(interfaceFile, interfaceName);
            
            var configFile = Path.Combine(_paths.ServiceDataDirectory, "interface.config");
            await File.WriteAllTextAsync(configFile, configPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save interface info");
        }
    }

    /// <summary>
    /// Returns the recorded config copy path, or null when no record exists or reading fails; the
    /// stop methods then pass the interface name to wg-quick instead.
    /// </summary>
    private async Task<string?> GetSavedConfigPathAsync()
    {
        try
        {
            var configFile = Path.Combine(_paths.ServiceDataDirectory, "interface.config");
            if (File.Exists(configFile))
            {
                return await File.ReadAllTextAsync(configFile);
            }
        }
        catch { }
        return null;
    }
}
