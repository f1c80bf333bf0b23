/*
 * Drives a WireGuard tunnel on Linux by running which, wg-quick, wg, tee, chmod and rm, all but
 * which through sudo. Initialization locates wg-quick and caches its path. Starting copies the
 * configuration into the system WireGuard directory under the tunnel name and brings the interface
 * up. Stopping brings it down and deletes that copy. Initialize, status, start and stop serialize
 * on the base class semaphore, and start and stop also set an in-progress flag under a lock.
 * StopTunnelDirectlyAsync takes neither, so it can run while another operation holds the
 * semaphore. Running state is read by searching wg show output for the tunnel name.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using SyreVo.Abstractions;
using SyreVo.Core;

namespace SyreVo.Platforms.Linux;

/// <summary>
/// Linux-specific WireGuard manager implementation
/// </summary>
public class LinuxWireGuardManager : WireGuardManagerBase
{
    /// <summary>
    /// Same object as the base class _paths, cast to reach Linux-only members such as
    /// WireguardConfigDirectory.
    /// </summary>
    private readonly LinuxPaths _linuxPaths;
    /// <summary>
    /// Null until InitializeAsync finds wg-quick; while null, GetWgQuickPath falls back to the
    /// configured executable path.
    /// </summary>
    private string? _detectedWgQuickPath;

    public LinuxWireGuardManager(
        ILogger<LinuxWireGuardManager> logger,
        string apiKey,
        IPlatformPaths paths) : base(logger, apiKey, paths)
    {
        // Throws InvalidCastException if paths is not a LinuxPaths instance.
        _linuxPaths = (LinuxPaths)paths;
    }

    /// <summary>
    /// Holds the semaphore for the whole run, so start, stop and status calls made meanwhile wait.
    /// Missing tools only produce a warning; initialization still completes and later commands use
    /// the fallback path.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await _operationSemaphore.WaitAsync();
        try
        {
            _logger.LogInformation("Initializing WireGuard tunnel on Linux...");

            // Detect WireGuard installation
            string? wgQuickPath = null;
            
            // Try to find wg-quick using 'which' command
            var checkProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "which",
                    Arguments = "wg-quick",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            
            // Output is read fully before waiting for exit, so the child cannot block on a full
            // pipe.
            checkProcess.Start();
            var output = await checkProcess.StandardOutput.ReadToEndAsync();
            await checkProcess.WaitForExitAsync();
            
            // which prints the path followed by a newline, e.g. "/usr/bin/wg-quick\n", and Trim
            // reduces it to "/usr/bin/wg-quick". A nonzero exit or blank output falls through to
            // the fixed list.
            if (checkProcess.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                wgQuickPath = output.Trim();
            }
            else
            {
                // Try common Linux paths
                string[] commonPaths = { "/usr/bin/wg-quick", "/usr/local/bin/wg-quick", "/bin/wg-quick" };
                
                // Paths are tried in array order and the first existing one wins.
                foreach (var path in commonPaths)
                {
                    if (File.Exists(path))
                    {
                        wgQuickPath = path;
                        break;
                    }
                }
            }

            // Leaving _detectedWgQuickPath unset here makes GetWgQuickPath return the configured
            // default later.
            if (string.IsNullOrEmpty(wgQuickPath))
            {
                _logger.LogWarning(
                    "WireGuard tools not found. Please install using: " +
                    "sudo apt install wireguard-tools (Debian/Ubuntu) or " +
                    "sudo dnf install wireguard-tools (Fedora)");
            }
            else
            {
                _logger.LogInformation($"WireGuard tools found at: {wgQuickPath}");
                // Store the path for later use
                _detectedWgQuickPath = wgQuickPath;
            }

            // Ensure WireGuard directory exists
            Directory.CreateDirectory(_linuxPaths.WireguardConfigDirectory);

            // Get initial status
            var status = await GetTunnelStatusInternalAsync();
            // Logs one of the three words GetTunnelStatusInternalAsync returns: Running, Stopped
            // or Unknown.
            _logger.LogInformation($"Current tunnel status: {status}");
        }
        finally
        {
            // Released in finally so an exception during detection does not leave later operations
            // waiting forever.
            _operationSemaphore.Release();
        }
    }

    /// <summary>
    /// Called each time a wg-quick command is built, so a path found by InitializeAsync takes
    /// effect for every later start and stop.
    /// </summary>
    private string GetWgQuickPath()
    {
        // Use detected path if available, otherwise default
        return _detectedWgQuickPath ?? _paths.WireguardExecutablePath;
    }

    /// <summary>
    /// Unlike start and stop, this waits on the semaphore without a timeout. It returns three
    /// lines, e.g. "Tunnel: wg0", "Status: Running" and a local timestamp such as "2024-01-01
    /// 12:00:00". Errors come back as text rather than as an exception.
    /// </summary>
    public override async Task<string> GetTunnelStatusAsync()
    {
        await _operationSemaphore.WaitAsync();
        
        try
        {
            var status = await GetTunnelStatusInternalAsync();
            return $"Tunnel: {_paths.WireguardTunnelName}\n" +
                   $"Status: {status}\n" +
                   $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting tunnel status");
            return $"Error getting status: {ex.Message}";
        }
        finally
        {
            _operationSemaphore.Release();
        }
    }

    /// <summary>
    /// Waits at most 20 seconds for the semaphore and returns false if it cannot get it in time,
    /// without starting anything.
    /// </summary>
    public override async Task<bool> StartTunnelAsync()
    {
        // Try to acquire operation lock with timeout
        if (!await _operationSemaphore.WaitAsync(TimeSpan.FromSeconds(20)))
        {
            _logger.LogWarning("Another API operation is already in progress. Skipping start tunnel request.");
            return false;
        }
        
        try
        {
            // Double-check if another operation started while we were waiting
            lock (_lockObject)
            {
                // The flag is read and set under _lockObject and cleared in the finally block, so
                // code that checks it under the same lock sees an operation as running for the
                // whole start.
                if (_isOperationInProgress)
                {
                    _logger.LogWarning("Another API operation is already in progress. Skipping start tunnel request.");
                    return false;
                }
                _isOperationInProgress = true;
            }
            
            _logger.LogInformation("Starting WireGuard tunnel on Linux");
            
            // The source configuration must exist; without it nothing is copied and false is
            // returned.
            if (!File.Exists(_paths.WireguardConfigPath))
            {
                _logger.LogError($"Configuration file not found at {_paths.WireguardConfigPath}");
                return false;
            }

            // Check if already running
            var currentStatus = await GetTunnelStatusInternalAsync();
            // An already running tunnel counts as success; the system copy is not rewritten and
            // wg-quick is not called.
            if (currentStatus == "Running")
            {
                _logger.LogInformation("WireGuard tunnel is already running");
                return true;
            }

            // Copy config to WireGuard directory as it expects interface name
            var configName = _paths.WireguardTunnelName;
            // wg-quick, given a bare name, loads NAME.conf from the WireGuard directory and names
            // the interface after it. For a tunnel name wg0 the copy is
            // WireguardConfigDirectory/wg0.conf, and that is the argument passed to up below.
            var systemConfigPath = Path.Combine(_linuxPaths.WireguardConfigDirectory, configName + ".conf");
            
            try
            {
                // Read config and write to the WireGuard directory with proper permissions
                var configContent = await File.ReadAllTextAsync(_paths.WireguardConfigPath);
                
                // Use sudo to write config file
                var writeProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "sudo",
                        ArgumentList = { "tee", systemConfigPath },
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                
                // Closing stdin gives tee end of input; without it tee, and so this await, would
                // not finish.
                writeProcess.Start();
                await writeProcess.StandardInput.WriteAsync(configContent);
                writeProcess.StandardInput.Close();
                await writeProcess.WaitForExitAsync();
                
                // On a failed write, nothing has been created that needs removal, so the method
                // returns at once.
                if (writeProcess.ExitCode != 0)
                {
                    _logger.LogError($"Failed to write config to {systemConfigPath}");
                    return false;
                }
                
                _logger.LogInformation($"Config written to: {systemConfigPath}");

                // Set proper permissions
                var chmodProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "sudo",
                        ArgumentList = { "chmod", "600", systemConfigPath },
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                
                // chmod 600 leaves the root-owned copy readable only by its owner, since the file
                // holds the tunnel's private key material. The exit code of chmod is not checked.
                chmodProcess.Start();
                await chmodProcess.WaitForExitAsync();

                // Start WireGuard tunnel using wg-quick
                var startProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "sudo",
                        ArgumentList = { GetWgQuickPath(), "up", configName },
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };

                // Stdout is read to its end first, then stderr, and only then is the exit awaited.
                startProcess.Start();
                var output = await startProcess.StandardOutput.ReadToEndAsync();
                var error = await startProcess.StandardError.ReadToEndAsync();
                await startProcess.WaitForExitAsync();

                // Exit code 0 is the only result treated as a successful start.
                if (startProcess.ExitCode == 0)
                {
                    _logger.LogInformation("WireGuard tunnel started successfully");
                    _logger.LogDebug($"Output: {output}");
                    return true;
                }
                else
                {
                    _logger.LogError($"Failed to start tunnel. Exit code: {startProcess.ExitCode}");
                    _logger.LogError($"Error: {error}");
                    _logger.LogDebug($"Output: {output}");
                    
                    // Clean up on failure
                    var cleanProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "sudo",
                            ArgumentList = { "rm", "-f", systemConfigPath },
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    // Removing the copy after a failed up means the next start writes it afresh;
                    // -f keeps rm quiet if the file is already gone.
                    cleanProcess.Start();
                    await cleanProcess.WaitForExitAsync();
                    
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches failures to read the source file or launch a process. The cleanup below
                // is best effort and its own errors are swallowed, so the method still returns
                // false.
                _logger.LogError(ex, "Failed to start WireGuard tunnel");
                
                // Clean up on error
                try
                {
                    var cleanProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "sudo",
                            ArgumentList = { "rm", "-f", systemConfigPath },
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    cleanProcess.Start();
                    await cleanProcess.WaitForExitAsync();
                }
                catch { }
                
                return false;
            }
        }
        finally
        {
            // Runs on every exit after the semaphore was acquired, so the flag is cleared and the
            // semaphore released even on early returns and exceptions.
            lock (_lockObject)
            {
                _isOperationInProgress = false;
            }
            _operationSemaphore.Release();
        }
    }

    /// <summary>
    /// Follows the same locking pattern as StartTunnelAsync: a 20-second semaphore timeout, then
    /// the in-progress flag under _lockObject.
    /// </summary>
    public override async Task<bool> StopTunnelAsync()
    {
        // Try to acquire operation lock with timeout
        if (!await _operationSemaphore.WaitAsync(TimeSpan.FromSeconds(20)))
        {
            _logger.LogWarning("Another API operation is already in progress. Skipping stop tunnel request.");
            return false;
        }
        
        try
        {
            // Double-check if another operation started while we were waiting
            lock (_lockObject)
            {
                if (_isOperationInProgress)
                {
                    _logger.LogWarning("Another API operation is already in progress. Skipping stop tunnel request.");
                    return false;
                }
                _isOperationInProgress = true;
            }
            
            _logger.LogInformation("Stopping WireGuard tunnel on Linux");
            
            // Stop WireGuard tunnel using wg-quick down
            var configName = _paths.WireguardTunnelName;
            // Same derived path StartTunnelAsync wrote, e.g. WireguardConfigDirectory/wg0.conf, so
            // the copy made at start is the one removed here.
            var systemConfigPath = Path.Combine(_linuxPaths.WireguardConfigDirectory, configName + ".conf");
            
            var stopProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    ArgumentList = { GetWgQuickPath(), "down", configName },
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

            // Exit code 0 or 1 (interface not found is OK)
            if (stopProcess.ExitCode == 0 || stopProcess.ExitCode == 1)
            {
                // Because of the accepted exit codes above, stopping a tunnel that was never up
                // returns true and still removes any leftover config copy.
                _logger.LogInformation("WireGuard tunnel stopped successfully");
                
                // Clean up temporary config file
                if (File.Exists(systemConfigPath))
                {
                    try
                    {
                        // The copy lives in a root-owned directory, so it is removed through sudo;
                        // a failure here is only logged and the stop still counts as successful.
                        var removeProcess = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "sudo",
                                ArgumentList = { "rm", "-f", systemConfigPath },
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                        };
                        removeProcess.Start();
                        await removeProcess.WaitForExitAsync();
                        _logger.LogInformation($"Cleaned up config file: {systemConfigPath}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Failed to clean up config file: {ex.Message}");
                    }
                }
                
                return true;
            }
            else
            {
                // For any other exit code the config copy is left in place and false is returned.
                _logger.LogError($"Failed to stop tunnel. Exit code: {stopProcess.ExitCode}");
                _logger.LogError($"Error: {error}");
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
    /// Takes neither the semaphore nor the in-progress flag, so it can run even while a start or
    /// stop holds them. Output is not redirected, so wg-quick writes straight to this process's
    /// console. It returns nothing; failures are only logged.
    /// </summary>
    public override async Task StopTunnelDirectlyAsync()
    {
        _logger.LogInformation("Attempting to stop WireGuard tunnel directly on Linux");
        
        try
        {
            var configName = _paths.WireguardTunnelName;
            var systemConfigPath = Path.Combine(_linuxPaths.WireguardConfigDirectory, configName + ".conf");
            
            // Stop WireGuard tunnel using wg-quick down
            var stopProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    ArgumentList = { GetWgQuickPath(), "down", configName },
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            stopProcess.Start();
            await stopProcess.WaitForExitAsync();

            // Exit codes 0 and 1 both count as stopped here, matching StopTunnelAsync, before the
            // config copy is removed.
            if (stopProcess.ExitCode == 0 || stopProcess.ExitCode == 1)
            {
                _logger.LogInformation("WireGuard tunnel stopped directly");
                
                // Clean up config file
                if (File.Exists(systemConfigPath))
                {
                    try
                    {
                        var removeProcess = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "sudo",
                                ArgumentList = { "rm", "-f", systemConfigPath },
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                        };
                        // Errors while removing the copy are ignored, so a leftover file does not
                        // turn a successful stop into an error log.
                        removeProcess.Start();
                        await removeProcess.WaitForExitAsync();
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop WireGuard tunnel directly");
        }
    }

    /// <summary>
    /// Takes no lock itself; InitializeAsync, GetTunnelStatusAsync and StartTunnelAsync call it
    /// while holding the semaphore. It returns one of the fixed strings Running, Stopped or
    /// Unknown, which StartTunnelAsync compares against literally.
    /// </summary>
    private async Task<string> GetTunnelStatusInternalAsync()
    {
        try
        {
            // Check if WireGuard tunnel is running using 'wg show'
            var wgProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = "wg show",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // Output is read to its end before waiting for exit, since wg show can print more than
            // fits in the pipe buffer when peers are listed.
            wgProcess.Start();
            var wgOutput = await wgProcess.StandardOutput.ReadToEndAsync();
            await wgProcess.WaitForExitAsync();

            // If we get any output from 'wg show', check if our tunnel is there
            if (wgProcess.ExitCode == 0 && !string.IsNullOrWhiteSpace(wgOutput))
            {
                // A plain substring test over the whole wg show output; an empty output or a
                // nonzero exit falls through to Stopped.
                if (wgOutput.Contains(_paths.WireguardTunnelName))
                {
                    return "Running";
                }
            }

            return "Stopped";
        }
        catch
        {
            // When sudo or wg cannot be launched the result is Unknown. StartTunnelAsync treats
            // Unknown as not running and goes on to bring the tunnel up.
            return "Unknown";
        }
    }
}
