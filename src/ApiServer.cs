/*
 * Runs a localhost HTTP API on its own inner web host so a local client can query the tunnel and
 * start, stop or reload it through IWireGuardManager. Each /api route requires an X-API-Key header
 * that matches the key given to the constructor, and the constructor writes that key to the path
 * from IPlatformPaths so a client can read it. StartAsync builds and starts the inner host, then
 * arms a timer that pings /health every 60 seconds. After three consecutive failed pings the timer
 * runs RestartApiServerAsync, which calls StopAsync and then StartAsync. Successful start, stop
 * and reload calls also report the desired tunnel state through the optional callback from
 * SetTunnelStateCallback.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.IO;
using System.Net.Http;
using SyreVo.Abstractions;

namespace SyreVo
{
    /// <summary>
    /// Implements IHostedService so the outer host calls StartAsync and StopAsync. The inner web
    /// host built here is owned and disposed by this class, not by that outer host.
    /// </summary>
    public class ApiServer : IHostedService
    {
        private readonly ILogger<ApiServer> _logger;
        private readonly IWireGuardManager _wireGuardManager;
        private readonly IHostEnvironment _environment;
        private readonly string _apiKey;
        private readonly IPlatformPaths _paths;
        /// <summary>
        /// Linked to the token passed to StartAsync. It is replaced on each start, cancelled and
        /// cleared on stop, and guarded by _lockObject in every place it changes.
        /// </summary>
        private CancellationTokenSource? _serverCts;
        /// <summary>
        /// The inner web host, which is null before the first start and after StopAsync.
        /// </summary>
        private IHost? _host;
        private readonly object _lockObject = new();
        /// <summary>
        /// Each failed health ping raises this, and a successful ping or the start of a restart
        /// resets it to 0. A value of 3 or more triggers a restart.
        /// </summary>
        private int _consecutiveHealthCheckFailures;
        private Timer? _healthCheckTimer;
        /// <summary>
        /// Optional, so when it is null the route handlers skip the notification.
        /// </summary>
        private Action<bool>? _setTunnelShouldBeUp;

        public ApiServer(
            ILogger<ApiServer> logger, 
            IWireGuardManager wireGuardManager, 
            IHostEnvironment environment,
            string apiKey,
            IPlatformPaths paths)
        {
            _logger = logger;
            // Only this dependency is null-checked. It backs every tunnel route, so a missing
            // manager fails at construction rather than on the first request.
            _wireGuardManager = wireGuardManager ?? throw new ArgumentNullException(nameof(wireGuardManager));
            _environment = environment;
            _apiKey = apiKey;
            _paths = paths;

            try
            {
                // Overwrites any previous key file, so the file holds the key of the latest
                // instance. A failure is logged but not rethrown, so the server still starts, but
                // clients that read the key from the file then cannot authenticate.
                File.WriteAllText(_paths.ApiKeyPath, _apiKey);
                _logger.LogInformation("API key saved to {path}", _paths.ApiKeyPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save API key to file");
            }
            
            _logger.LogInformation("WireGuardManager instance set");
        }

        /// <summary>
        /// Replaces any previous callback. The route handlers read the field at request time, so it
        /// can be set before or after StartAsync.
        /// </summary>
        public void SetTunnelStateCallback(Action<bool> callback)
        {
            _setTunnelShouldBeUp = callback;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Starting API server in {environment} mode", _environment.EnvironmentName);
                
                // Disposes any source left by an earlier start before linking a new one to the
                // caller's token.
                lock (_lockObject)
                {
                    _serverCts?.Dispose();
                    _serverCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                }
                
                // Builds a separate host with its own service container, so its pipeline sees only
                // the CORS services registered here.
                var hostBuilder = Host.CreateDefaultBuilder()
                    .ConfigureWebHostDefaults(webBuilder =>
                    {
                        // Binds the loopback host name on the port from IPlatformPaths, so the API
                        // listens only locally.
                        webBuilder.UseUrls($"http://localhost:{_paths.ApiPort}");
                        webBuilder.ConfigureServices(services => 
                        {
                            // Registers a default policy that allows any origin, method and
                            // header, and UseCors below applies it to every route.
                            services.AddCors(options =>
                            {
                                options.AddDefaultPolicy(builder =>
                                {
                                    builder.AllowAnyOrigin()
                                        .AllowAnyMethod()
                                        .AllowAnyHeader();
                                });
                            });
                        });
                        
                        webBuilder.Configure(app =>
                        {
                            // UseCors has to sit between UseRouting and UseEndpoints for the
                            // policy to reach the mapped routes.
                            app.UseRouting();
                            app.UseCors();
                            
                            app.UseEndpoints(endpoints =>
                            {
                                // Health check endpoint - no auth required
                                endpoints.MapGet("/health", async context =>
                                {
                                    // This route checks no key, which lets the health timer ping
                                    // it without knowing the key.
                                    await context.Response.WriteAsJsonAsync(new
                                    {
                                        status = "healthy",
                                        timestamp = DateTime.UtcNow,
                                        service = "Melviren Tunnel Service"
                                    });
                                }).AllowAnonymous();

                                endpoints.MapGet("/api/tunnel/status", async context =>
                                {
                                    // Every /api route repeats this check and returns 401 with a
                                    // plain-text body before it touches the tunnel manager.
                                    if (!ValidateApiKey(context))
                                    {
                                        context.Response.StatusCode = 401;
                                        await context.Response.WriteAsync("Unauthorized");
                                        return;
                                    }

                                    // The manager's result is wrapped as a single status property
                                    // in the JSON body.
                                    var status = await _wireGuardManager.GetTunnelStatusAsync();
                                    await context.Response.WriteAsJsonAsync(new { status });
                                });

                                endpoints.MapPost("/api/tunnel/start", async context =>
                                {
                                    if (!ValidateApiKey(context))
                                    {
                                        context.Response.StatusCode = 401;
                                        await context.Response.WriteAsync("Unauthorized");
                                        return;
                                    }

                                    try
                                    {
                                        // A false result becomes a 500 with a fixed message, and a
                                        // thrown exception becomes a 500 that carries the
                                        // exception's message. Only success reports a new desired
                                        // state.
                                        var success = await _wireGuardManager.StartTunnelAsync();
                                        if (success)
                                        {
                                            // Tells the owner that the tunnel should now be up.
                                            _setTunnelShouldBeUp?.Invoke(true);
                                            await context.Response.WriteAsJsonAsync(new { success = true, message = "Tunnel started" });
                                        }
                                        else
                                        {
                                            context.Response.StatusCode = 500;
                                            await context.Response.WriteAsJsonAsync(new { success = false, message = "Failed to start tunnel" });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError(ex, "Error starting tunnel");
                                        context.Response.StatusCode = 500;
                                        await context.Response.WriteAsJsonAsync(new { success = false, message = ex.Message });
                                    }
                                });

                                endpoints.MapPost("/api/tunnel/stop", async context =>
                                {
                                    if (!ValidateApiKey(context))
                                    {
                                        context.Response.StatusCode = 401;
                                        await context.Response.WriteAsync("Unauthorized");
                                        return;
                                    }

                                    try
                                    {
                                        var success = await _wireGuardManager.StopTunnelAsync();
                                        if (success)
                                        {
                                            // On success this reports that the tunnel should now
                                            // be down.
                                            _setTunnelShouldBeUp?.Invoke(false);
                                            await context.Response.WriteAsJsonAsync(new { success = true, message = "Tunnel stopped" });
                                        }
                                        else
                                        {
                                            context.Response.StatusCode = 500;
                                            await context.Response.WriteAsJsonAsync(new { success = false, message = "Failed to stop tunnel" });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError(ex, "Error stopping tunnel");
                                        context.Response.StatusCode = 500;
                                        await context.Response.WriteAsJsonAsync(new { success = false, message = ex.Message });
                                    }
                                });

                                endpoints.MapPost("/api/tunnel/reload", async context =>
                                {
                                    if (!ValidateApiKey(context))
                                    {
                                        context.Response.StatusCode = 401;
                                        await context.Response.WriteAsync("Unauthorized");
                                        return;
                                    }

                                    try
                                    {
                                        var success = await _wireGuardManager.ReloadConfigurationAsync();
                                        if (success)
                                        {
                                            // A reload reports the tunnel as wanted up, the same
                                            // as a start.
                                            _setTunnelShouldBeUp?.Invoke(true);
                                            await context.Response.WriteAsJsonAsync(new { success = true, message = "Configuration reloaded" });
                                        }
                                        else
                                        {
                                            context.Response.StatusCode = 500;
                                            await context.Response.WriteAsJsonAsync(new { success = false, message = "Failed to reload configuration" });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError(ex, "Error reloading configuration");
                                        context.Response.StatusCode = 500;
                                        await context.Response.WriteAsJsonAsync(new { success = false, message = ex.Message });
                                    }
                                });

                                endpoints.MapGet("/api/tunnel/paths", async context =>
                                {
                                    if (!ValidateApiKey(context))
                                    {
                                        context.Response.StatusCode = 401;
                                        await context.Response.WriteAsync("Unauthorized");
                                        return;
                                    }
                                    
                                    // Returns the file locations from IPlatformPaths so a client
                                    // can find the key file, the tunnel config and the log.
                                    await context.Response.WriteAsJsonAsync(new
                                    {
                                        apiKeyPath = _paths.ApiKeyPath,
                                        wireguardConfigPath = _paths.WireguardConfigPath,
                                        logFilePath = _paths.LogFilePath
                                    });
                                });
                            });
                        });
                    })
                    .ConfigureLogging(logging =>
                    {
                        // Removes the default providers from the inner host only, so its framework
                        // logging is dropped. This class still logs through the injected _logger.
                        logging.ClearProviders();
                    });

                // Replaces any earlier host reference, because on a restart StopAsync has already
                // disposed the previous host before this line runs.
                _host = hostBuilder.Build();
                
                // Run host in background task
                await _host.StartAsync(_serverCts.Token);
                
                // Reached only after the inner host has started listening. The token passed above
                // governs the start, not how long the server runs.
                _logger.LogInformation($"API server started on http://localhost:{_paths.ApiPort}");
                
                // The timer is armed only after a successful start, so a failed start leaves no
                // timer running.
                StartHealthCheckTimer();
            }
            catch (Exception ex)
            {
                // Clears the token source so a later StartAsync begins fresh. The exception is
                // rethrown so the caller, including RestartApiServerAsync, sees the failure.
                _logger.LogError(ex, "Failed to start API server");
                
                lock (_lockObject)
                {
                    _serverCts?.Dispose();
                    _serverCts = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Tears down in this order: first the timer, so no ping or restart fires during shutdown,
        /// then the inner host, then the token source. Errors are logged and swallowed, so this
        /// never throws to the outer host.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Stopping API server");
            
            try
            {
                if (_healthCheckTimer != null)
                {
                    // DisposeAsync waits for a callback already in progress to finish before the
                    // next step runs.
                    await _healthCheckTimer.DisposeAsync();
                    _healthCheckTimer = null;
                }
                
                if (_host != null)
                {
                    // Stops the host gracefully within the caller's token before disposing it.
                    await _host.StopAsync(cancellationToken);
                    _host.Dispose();
                    _host = null;
                }
                
                lock (_lockObject)
                {
                    // Cancel runs before Dispose so anything still watching the linked token sees
                    // the cancellation.
                    _serverCts?.Cancel();
                    _serverCts?.Dispose();
                    _serverCts = null;
                }
                
                _logger.LogInformation("API server stopped");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping API server");
            }
        }
        
        /// <summary>
        /// The first tick comes after 60 seconds and then one every 60 seconds. For example, if the
        /// server stops answering right after start, the ticks at 60, 120 and 180 seconds fail and
        /// the third one starts a restart.
        /// </summary>
        private void StartHealthCheckTimer()
        {
            _healthCheckTimer = new Timer(async _ => 
            {
                try
                {
                    // Simple health check - ping the health endpoint
                    using var client = new HttpClient();
                    // Each tick uses a fresh client with a 5-second limit. A timeout or connection
                    // error throws and lands in the catch below, where it counts as a failure.
                    client.Timeout = TimeSpan.FromSeconds(5);
                    
                    // Uses the same loopback address and port the server binds to, so the ping
                    // checks the real listening endpoint.
                    var response = await client.GetAsync($"http://localhost:{_paths.ApiPort}/health");
                    if (response.IsSuccessStatusCode)
                    {
                        // Reset failure counter on success
                        _consecutiveHealthCheckFailures = 0;
                    }
                    else
                    {
                        // A non-success status such as 500 counts toward the same limit as an
                        // exception does.
                        _consecutiveHealthCheckFailures++;
                        _logger.LogWarning($"API server health check failed with status {response.StatusCode}");
                        
                        // If server has been unhealthy for too many consecutive checks, restart it
                        if (_consecutiveHealthCheckFailures >= 3)
                        {
                            _logger.LogWarning($"API server appears unhealthy after {_consecutiveHealthCheckFailures} consecutive failed checks. Restarting...");
                            // Runs fire-and-forget on the thread pool, so the restart, which
                            // disposes this very timer, happens outside the timer callback.
                            _ = Task.Run(async () => 
                            {
                                await RestartApiServerAsync(); 
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers timeouts and refused connections, which are counted the same way as a
                    // failed status.
                    _consecutiveHealthCheckFailures++;
                    _logger.LogWarning("API server health check failed with error: " + ex.Message);
                    
                    // If server has been unhealthy for too many consecutive checks, restart it
                    if (_consecutiveHealthCheckFailures >= 3)
                    {
                        _logger.LogWarning($"API server appears unhealthy after {_consecutiveHealthCheckFailures} consecutive failed checks. Restarting...");
                        _ = Task.Run(async () => 
                        {
                            await RestartApiServerAsync();
                        });
                    }
                }
            }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60)); // Check every 60 seconds
        }
        
        /// <summary>
        /// Resets the counter first, so pings that race the restart count from zero. It then stops,
        /// waits 5 seconds and starts again. Errors are logged and not rethrown because no caller
        /// awaits this. A successful StartAsync arms a new timer in place of the one StopAsync
        /// disposed.
        /// </summary>
        private async Task RestartApiServerAsync()
        {
            try
            {
                _logger.LogInformation("Restarting API server");
                _consecutiveHealthCheckFailures = 0;
                
                await StopAsync(CancellationToken.None);
                await Task.Delay(5000); // Give it time to fully shut down
                await StartAsync(CancellationToken.None);
                
                _logger.LogInformation("API server restarted successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to restart API server");
            }
        }

        /// <summary>
        /// Returns false when the header is absent. The header value converts to a string that
        /// joins several values with commas, so only a single value equal to the key matches. The
        /// ordinal comparison is exact and case-sensitive.
        /// </summary>
        private bool ValidateApiKey(HttpContext context)
        {
            if (!context.Request.Headers.TryGetValue("X-API-Key", out var apiKey))
            {
                return false;
            }

            return string.Equals(apiKey, _apiKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the in-memory key, which is the same key written to the key file.
        /// </summary>
        public string GetApiKey()
        {
            return _apiKey;
        }
    }
}
