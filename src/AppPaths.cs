/*
 * Holds the fixed names, directories, file paths and API port used across the service, all built
 * under the machine-wide application data folder. It also emits JavaScript snippets that carry the
 * same paths and API routes to a script client. EnsureDirectoriesExist must run before anything
 * writes to these paths.
 */
using System;
using System.IO;

namespace SyreVo
{
    public static class AppPaths
    {
        /// <summary>
        /// Names used when registering the services. The WireGuard service name below joins the
        /// standard tunnel-service prefix with the tunnel name.
        /// </summary>
        public static readonly string ServiceName = "MelvirenClientv2025.1.0Tunnel";
        public static readonly string ServiceDisplayName = "Melviren Client Tunnel Service";
        public static readonly string ServiceDescription = "Manages WireGuard tunnels for Melviren Client";
        public static readonly string WireguardServiceNamePrefix = "WireGuardTunnel$"; // Standard WireGuard service prefix
        public static readonly string WireguardTunnelName = "MelvirenManagedTunnel";
        /// <summary>
        /// Static readonly initializers run in textual order, so both parts must stay declared
        /// above this line. If they were moved below, they would still be null here and that part
        /// would vanish from the name.
        /// </summary>
        public static readonly string WireguardServiceFullName = WireguardServiceNamePrefix + WireguardTunnelName;
        public static readonly string WireguardServiceDisplayName = "Melviren VPN Tunnel";
        public static readonly string WireguardServiceDescription = "Melviren managed VPN tunnel service using WireGuard";
        
        /// <summary>
        /// Placed under the machine-wide data folder so that every user and the service share it.
        /// Every path below is built from it, so it must stay declared first.
        /// </summary>
        private static readonly string BaseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Melviren"
        );
        
        private static readonly string AppDataDirectory = Path.Combine(BaseDirectory, "2025.3.0-Client");
        
        private static readonly string ServiceDataDirectory = Path.Combine(BaseDirectory, "2025.3.0-Tunnel");

        /// <summary>
        /// The tunnel config lives in the client's directory, while the key file and the logs live
        /// in the service's directory.
        /// </summary>
        public static readonly string TokenDirectory = Path.Combine(AppDataDirectory, "token");
        public static readonly string LogsDirectory = Path.Combine(ServiceDataDirectory, "logs");
        
        // Config files
        public static readonly string ApiKeyPath = Path.Combine(ServiceDataDirectory, "api_key.txt");
        public static readonly string WireguardConfigPath = Path.Combine(TokenDirectory, "MelvirenManagedTunnel.conf");

        public static readonly string ServiceLogPath = Path.Combine(LogsDirectory, "tunnel-service.log");
        public static readonly string TestLogPath = Path.Combine(LogsDirectory, "tunnel-tester.log");
        
        // API settings
        public static readonly int ApiPort = 28982;
        /// <summary>
        /// Built from ApiPort, which must stay declared above it. ApiServer binds to the port from
        /// IPlatformPaths, so both ports must agree for this URL to reach the server.
        /// </summary>
        public static readonly string ApiBaseUrl = $"http://localhost:{ApiPort}";

        /// <summary>
        /// CreateDirectory creates missing parents and leaves existing directories untouched, so
        /// repeated calls do no harm. Any failure is printed and then rethrown.
        /// </summary>
        public static void EnsureDirectoriesExist()
        {
            try
            {
                Directory.CreateDirectory(BaseDirectory);
                Directory.CreateDirectory(AppDataDirectory);
                Directory.CreateDirectory(ServiceDataDirectory);
                Directory.CreateDirectory(TokenDirectory);
                Directory.CreateDirectory(LogsDirectory);
                
                Console.WriteLine($"Directories created/verified: {BaseDirectory}, {ServiceDataDirectory}, {LogsDirectory}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error creating directories: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// Evaluated on each access. ProgramFiles resolves per process, so a 32-bit process on a
        /// 64-bit system gets the x86 folder.
        /// </summary>
        public static string WireguardExecutablePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "WireGuard",
            "wireguard.exe"
        );

        /// <summary>
        /// Doubles each backslash so the single-quoted JavaScript literal decodes back to the
        /// original path, for example C:\Data becomes 'C:\\Data'. The doubled braces in the
        /// verbatim template come out as single braces.
        /// </summary>
        public static string GetJavaScriptPaths()
        {
            return $@"
const MELVIREN_PATHS = {{
    apiKeyPath: '{ApiKeyPath.Replace("\\", "\\\\")}',
    wireguardConfigPath: '{WireguardConfigPath.Replace("\\", "\\\\")}'
}};
";
        }
        
        /// <summary>
        /// The endpoint paths mirror the /api routes mapped in ApiServer and must change with them.
        /// The /health route is not listed.
        /// </summary>
        public static string GetJavaScriptApiConfig()
        {
            return $@"
const MELVIREN_API = {{
    baseUrl: '{ApiBaseUrl}',
    endpoints: {{
        status: '/api/tunnel/status',
        start: '/api/tunnel/start',
        stop: '/api/tunnel/stop',
        reload: '/api/tunnel/reload',
        paths: '/api/tunnel/paths'
    }}
}};
";
        }
    }
}
