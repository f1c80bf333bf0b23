/*
 * Provides the shared part of a platform WireGuard manager. Subclasses implement tunnel start,
 * stop and status. The base class implements configuration reload: it reads the WireGuard config,
 * resolves each hostname endpoint to an IPv4 address with a hand-built DNS query over UDP, and
 * rewrites the endpoint. It then stops the tunnel, writes the file and starts the tunnel again.
 * _operationSemaphore serialises reloads only while the file is read and hostnames are resolved.
 * ResolveHostnameAsync retries with backoff and depends on BuildDnsQuery and ParseDnsResponse
 * agreeing on the question-section layout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SyreVo.Abstractions;

namespace SyreVo.Core
{
    public abstract class WireGuardManagerBase : IWireGuardManager
    {
        protected readonly ILogger<WireGuardManagerBase> _logger;
        protected readonly string _apiKey;
        protected readonly IPlatformPaths _paths;
        protected bool _isOperationInProgress;
        /// <summary>
        /// Semaphore with a count of one, so only one reload at a time reads the config and
        /// resolves hostnames; it is released before the tunnel restart.
        /// </summary>
        protected readonly SemaphoreSlim _operationSemaphore = new(1, 1);
        protected readonly object _lockObject = new();

        protected WireGuardManagerBase(
            ILogger<WireGuardManagerBase> logger, 
            string apiKey, 
            IPlatformPaths paths)
        {
            _logger = logger;
            _apiKey = apiKey;
            _paths = paths;
        }

        public abstract Task InitializeAsync();
        public abstract Task<string> GetTunnelStatusAsync();
        /// <summary>
        /// Subclasses implement these; ReloadConfigurationAsync calls StopTunnelAsync and
        /// StartTunnelAsync around writing the rewritten config.
        /// </summary>
        public abstract Task<bool> StartTunnelAsync();
        public abstract Task<bool> StopTunnelAsync();
        public abstract Task StopTunnelDirectlyAsync();

        /// <summary>
        /// Returns false if the config file is missing, if reading or restarting throws, or if
        /// StartTunnelAsync reports failure; it returns true only when the restart succeeds. A
        /// hostname that fails to resolve is logged and left unchanged, and the reload still
        /// continues.
        /// </summary>
        public virtual async Task<bool> ReloadConfigurationAsync()
        {
            await _operationSemaphore.WaitAsync();
            // Tracks the early release so the finally block releases only on paths that returned
            // or threw before it; releasing a (1,1) semaphore twice throws SemaphoreFullException.
            bool released = false;
            try
            {
                _logger.LogInformation("Updating WireGuard configuration");

                // Check if config file exists
                if (!File.Exists(_paths.WireguardConfigPath))
                {
                    _logger.LogError("Configuration file not found at {ConfigPath}", _paths.WireguardConfigPath);
                    return false;
                }

                string config = await File.ReadAllTextAsync(_paths.WireguardConfigPath);
                // For "Endpoint = vpn.example.net:51820", group 1 captures "vpn.example.net" and
                // group 2 captures "51820".
                string pattern = @"Endpoint\s*=\s*([^:]+):(\d+)";
                var matches = Regex.Matches(config, pattern);
                
                // Resolve all hostnames to IPs
                foreach (Match match in matches)
                {
                    string hostname = match.Groups[1].Value;
                    string port = match.Groups[2].Value;
                    
                    // Skip if already IP address
                    if (IPAddress.TryParse(hostname, out _))
                        continue;
                    
                    // A failure for one host is caught here, so the loop still reaches the
                    // remaining endpoints.
                    try
                    {
                        // Returns null once every attempt has failed, which leaves this endpoint's
                        // text untouched.
                        string? resolvedIP = await ResolveHostnameAsync(hostname);
                        if (!string.IsNullOrEmpty(resolvedIP))
                        {
                            _logger.LogInformation("Resolved {Hostname} to {IP} using Cloudflare DNS", hostname, resolvedIP);
                            string oldEndpoint = $"{hostname}:{port}";
                            string newEndpoint = $"{resolvedIP}:{port}";
                            config = config.Replace($"Endpoint = {oldEndpoint}", $"Endpoint = {newEndpoint}");
                            _logger.LogInformation("Updated endpoint {OldEndpoint} to {NewEndpoint}", oldEndpoint, newEndpoint);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Failed to resolve {Hostname}: {Error}", hostname, ex.Message);
                    }
                }

                // IMPORTANT: Release semaphore before potentially long-running service operations
                _operationSemaphore.Release();
                // Set right after releasing so the finally block does not release again.
                released = true;
                
                // Stop tunnel service to ensure file isn't locked
                try
                {
                    // The result is not checked, so the write and restart go ahead even if
                    // stopping reports false.
                    await StopTunnelAsync();
                    
                    // Write updated config with resolved IPs
                    await File.WriteAllTextAsync(_paths.WireguardConfigPath, config);
                    _logger.LogInformation("Updated configuration with resolved endpoints");
                    
                    // Start tunnel service with new config
                    if (await StartTunnelAsync())
                    {
                        _logger.LogInformation("WireGuard configuration updated successfully");
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    // Covers exceptions from stopping, writing and starting; the outer catch
                    // covers reading and matching, which run while the semaphore is held.
                    _logger.LogError(ex, "Failed during tunnel restart");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reload WireGuard configuration");
                return false;
            }
            finally
            {
                // Only release if we haven't already released it
                if (!released)
                {
                    _operationSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Tries up to five times and returns a dotted IPv4 string or null. The first attempt runs
        /// at once, and attempt n waits delays[n-1]: attempt 1 waits 2 s and attempt 4 waits 15 s.
        /// Each attempt can also spend up to 5 s waiting for a reply.
        /// </summary>
        protected async Task<string?> ResolveHostnameAsync(string hostname)
        {
            // Backoff delays: 2s, 5s, 10s, 15s, 30s
            int[] delays = { 2000, 5000, 10000, 15000, 30000 };
            int maxAttempts = 5;
            
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // Any exception in an attempt is logged and the loop retries, and on the last
                // attempt it returns null. This includes IPEndPoint.Parse rejecting a malformed
                // server value and the TimeoutException thrown below.
                try
                {
                    // Wait before retry (except first attempt)
                    if (attempt > 0)
                    {
                        _logger.LogInformation("DNS resolution retry {Attempt}/{MaxAttempts} for {Hostname} after {Delay}ms", 
                            attempt, maxAttempts, hostname, delays[attempt - 1]);
                        await Task.Delay(delays[attempt - 1]);
                    }
                    
                    // Try resolving using Cloudflare DNS (1.1.1.1), or the server that MELVIREN_DNS_SERVER names
                    var dnsServerEndPoint = IPEndPoint.Parse(Environment.GetEnvironmentVariable("MELVIREN_DNS_SERVER") ?? "1.1.1.1:53");
                    
                    // Each attempt opens its own socket and disposes it when the block ends.
                    using (var udpClient = new UdpClient())
                    {
                        // Connecting fixes the remote endpoint, so SendAsync needs no address.
                        udpClient.Connect(dnsServerEndPoint);
                        
                        // Build DNS query
                        byte[] query = BuildDnsQuery(hostname);
                        await udpClient.SendAsync(query, query.Length);
                        
                        // Set timeout for DNS response
                        var receiveTask = udpClient.ReceiveAsync();
                        // Races the receive against a 5-second delay; the pending receive is not
                        // awaited further after a timeout.
                        var timeoutTask = Task.Delay(5000);
                        
                        var completedTask = await Task.WhenAny(receiveTask, timeoutTask);
                        if (completedTask == timeoutTask)
                        {
                            _logger.LogWarning("DNS resolution timeout for {Hostname} on attempt {Attempt}/{MaxAttempts}", 
                                hostname, attempt + 1, maxAttempts);
                            // The throw on the last attempt is caught below, logged, and turned
                            // into a null result.
                            if (attempt == maxAttempts - 1)
                                throw new TimeoutException($"DNS resolution timeout for {hostname} after {maxAttempts} attempts");
                            continue;
                        }
                        
                        var result = await receiveTask;
                        // The check rejects replies from another endpoint and replies shorter than
                        // the 12-byte header. It also rejects a transaction ID (bytes 0–1) that
                        // differs from the query's, a clear QR bit (0x80 of byte 2, which marks a
                        // response), and a nonzero RCODE (low four bits of byte 3).
                        var response = result.Buffer;
                        
                        // Accept only a reply from the queried server that answers this query
                        if (!dnsServerEndPoint.Equals(result.RemoteEndPoint) ||
                            response.Length < 12 ||
                            response[0] != query[0] || response[1] != query[1] ||
                            (response[2] & 0x80) == 0 ||
                            (response[3] & 0x0F) != 0)
                        {
                            _logger.LogWarning("DNS response did not match query for {Hostname} on attempt {Attempt}/{MaxAttempts}", 
                                hostname, attempt + 1, maxAttempts);
                            // Breaking on the last attempt skips to the final return null.
                            if (attempt == maxAttempts - 1)
                                break;
                            continue;
                        }
                        
                        // Parse DNS response
                        string? ipAddress = ParseDnsResponse(response, hostname);
                        if (!string.IsNullOrEmpty(ipAddress))
                        {
                            if (attempt > 0)
                            {
                                _logger.LogInformation("DNS resolution succeeded for {Hostname} on attempt {Attempt}/{MaxAttempts}", 
                                    hostname, attempt + 1, maxAttempts);
                            }
                            return ipAddress;
                        }
                        
                        _logger.LogWarning("DNS response parsing failed for {Hostname} on attempt {Attempt}/{MaxAttempts}", 
                            hostname, attempt + 1, maxAttempts);
                        
                        // Otherwise the loop moves on to the next attempt after its backoff delay.
                        if (attempt == maxAttempts - 1)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "DNS resolution attempt {Attempt}/{MaxAttempts} failed for {Hostname}", 
                        attempt + 1, maxAttempts, hostname);
                    
                    if (attempt == maxAttempts - 1)
                    {
                        _logger.LogError(ex, "Failed to resolve hostname {Hostname} after {MaxAttempts} attempts", 
                            hostname, maxAttempts);
                        return null;
                    }
                }
            }
            
            // Reached when the final attempt got a mismatched or unparsable reply.
            return null;
        }

        /// <summary>
        /// Builds a 12-byte header, the name as length-prefixed labels ending in a zero byte, then
        /// QTYPE A and QCLASS IN. For "vpn.example.net" the name takes 1+3+1+7+1+3+1 = 17 bytes, so
        /// the query totals 12+17+4 = 33 bytes. Flags 0x0100 sets recursion desired.
        /// </summary>
        private byte[] BuildDnsQuery(string hostname)
        {
            // Simple DNS query for A record
            var query = new List<byte>();
            
            // Transaction ID (2 bytes)
            byte[] transactionId = new byte[2];
            // Random transaction ID, which the response check compares against bytes 0–1 of the
            // reply.
            RandomNumberGenerator.Fill(transactionId);
            query.AddRange(transactionId);
            
            // Flags (2 bytes) - Standard query
            query.AddRange(new byte[] { 0x01, 0x00 });
            
            // Questions count (2 bytes)
            query.AddRange(new byte[] { 0x00, 0x01 });
            
            // Answer RRs, Authority RRs, Additional RRs (6 bytes total)
            query.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            
            // Query name
            string[] labels = hostname.Split('.');
            foreach (string label in labels)
            {
                query.Add((byte)label.Length);
                query.AddRange(Encoding.UTF8.GetBytes(label));
            }
            query.Add(0x00); // End of name
            
            // Query type A (2 bytes)
            query.AddRange(new byte[] { 0x00, 0x01 });
            
            // Query class IN (2 bytes)
            query.AddRange(new byte[] { 0x00, 0x01 });
            
            return query.ToArray();
        }

        /// <summary>
        /// Returns the first A record in the answer section as a dotted string, or null. It assumes
        /// the question section echoes the query byte for byte, so it computes the answer offset
        /// from the hostname instead of reading the name from the response.
        /// </summary>
        private string? ParseDnsResponse(byte[] response, string originalHostname)
        {
            try
            {
                // Skip DNS header (12 bytes)
                int offset = 12;
                
                // Skip query section
                string[] originalLabels = originalHostname.Split('.');
                foreach (var label in originalLabels)
                {
                    offset += label.Length + 1; // length byte + content
                }
                // For "vpn.example.net" the offset becomes 12+4+8+4+5 = 33, the start of the
                // answers. The loop then runs once per record in ANCOUNT (bytes 6–7) while at
                // least 12 bytes remain.
                offset += 5; // Skip end of name, QTYPE and QCLASS
                
                // Parse answer section, skipping records that are not A records (such as a CNAME before it)
                for (int answers = response[6] << 8 | response[7]; answers > 0 && offset + 12 <= response.Length; answers--)
                {
                    // Skip name (usually compressed pointer)
                    offset += 2;
                    
                    // Check if it's an A record
                    if (response[offset] == 0x00 && response[offset + 1] == 0x01)
                    {
                        // TYPE (2), CLASS (2), TTL (4) and RDLENGTH (2) total 10 bytes, which
                        // leaves offset on the four address bytes; class and RDLENGTH are not
                        // checked.
                        offset += 10; // Skip TYPE, CLASS, TTL, RDLENGTH
                        
                        // Guards the four-byte read against a truncated packet.
                        if (offset + 4 <= response.Length)
                        {
                            // Extract IPv4 address
                            return $"{response[offset]}.{response[offset + 1]}.{response[offset + 2]}.{response[offset + 3]}";
                        }
                    }
                    else
                    {
                        // RDLENGTH sits at offset+8 and offset+9. For a CNAME with RDLENGTH 20,
                        // offset advances 30 bytes to the next record's name.
                        offset += 10 + (response[offset + 8] << 8 | response[offset + 9]); // Skip TYPE, CLASS, TTL, RDLENGTH and RDATA
                    }
                }
            }
            catch (Exception ex)
            {
                // Out-of-range reads from a malformed packet end here; the null result makes the
                // caller log a parse failure and retry.
                _logger.LogError(ex, "Failed to parse DNS response");
            }
            
            return null;
        }
    }
}
