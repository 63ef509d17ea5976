using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Serilog;
using ProxyFramework.Models;
using ProxyFramework.Helpers;

namespace ProxyFramework.Detection
{
    /// <summary>
    /// Provides methods for automatically detecting proxy settings using multiple detection strategies.
    /// </summary>
    public static class AutoProxyDetector
    {
        /// <summary>
        /// Global logger instance for the auto proxy detection operations.
        /// </summary>
        public static ILogger Logger 
        { 
            // Logger is shared with ProxyHelper, so assigning it here also changes what
            // ProxyHelper writes to, and the reverse.
            get => Helpers.ProxyHelper.Logger; 
            set => Helpers.ProxyHelper.Logger = value; 
        }

        /// <summary>
        /// Attempts to detect proxy settings using all available methods in order of preference.
        /// </summary>
        /// <returns>Detected proxy settings or ProxySettings with None type if no proxy detected</returns>
        public static ProxySettings DetectProxySettings()
        {
            // The first source that yields a non-None type wins and later sources are never
            // consulted, so reordering the calls below changes which proxy is chosen.
            Logger.Information("=== Starting Automatic Proxy Detection ===");
            
            // Method 1a: Check Classic Internet Options (ProxyServer registry setting) - Priority #1
            // This matches exactly what the UI shows as "Classic IO Proxy Settings"
            Logger.Information("Method 1a: Checking traditional proxy settings (ProxyServer registry - Priority #1)...");
            var ieProxy = DetectInternetExplorerProxySettings();
            if (ieProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found traditional proxy settings (matches UI): {Summary}", ieProxy.GetDisplaySummary());
                return ieProxy;
            }
            Logger.Information("No traditional proxy settings found");
            
            // Method 1b: Check Modern Windows Settings (Settings app proxy) - fallback
            Logger.Information("Method 1b: Checking modern Windows proxy settings (Settings app - fallback)...");
            var windowsProxy = DetectModernWindowsProxySettings();
            if (windowsProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found modern Windows proxy: {Summary}", windowsProxy.GetDisplaySummary());
                return windowsProxy;
            }
            Logger.Information("No modern Windows proxy settings found");
            
            // Method 2: Check Environment Variables
            Logger.Information("Method 2: Checking environment variables for proxy...");
            var envProxy = DetectEnvironmentProxy();
            if (envProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found environment proxy: {Summary}", envProxy.GetDisplaySummary());
                return envProxy;
            }
            Logger.Information("No environment proxy found");

            // Method 3: Check PAC File Configuration
            Logger.Information("Method 3: Checking PAC file configuration (AutoConfigURL)...");
            var pacProxy = DetectPACFileProxy();
            if (pacProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found PAC file proxy: {Summary}", pacProxy.GetDisplaySummary());
                return pacProxy;
            }
            Logger.Information("No PAC file configuration found");

            // Method 4: Check System Default Proxy
            Logger.Information("Method 4: Checking system default proxy configuration...");
            var systemProxy = DetectSystemDefaultProxy();
            if (systemProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found system proxy: {Summary}", systemProxy.GetDisplaySummary());
                return systemProxy;
            }
            Logger.Information("No system proxy found");

            // Method 5: Check WPAD with PAC File (if auto-detection is configured)
            Logger.Information("Method 5: Checking WPAD with PAC file download...");
            var wpadPacProxy = DetectWPADWithPACProxy();
            if (wpadPacProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found WPAD PAC proxy: {Summary}", wpadPacProxy.GetDisplaySummary());
                return wpadPacProxy;
            }
            Logger.Information("No WPAD PAC proxy found");

            // Method 6: Check WPAD Network Discovery (basic detection)
            Logger.Information("Method 6: Checking WPAD host via DNS...");
            var wpadProxy = DetectWPADProxy();
            if (wpadProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found WPAD proxy suggestion: {Summary}", wpadProxy.GetDisplaySummary());
                return wpadProxy;
            }
            Logger.Information("No WPAD proxy discovered");
            
            Logger.Information("=== Automatic Detection Complete: No proxy detected ===");
            // Return empty proxy settings if nothing detected
            return new ProxySettings { ProxyType = ProxyType.None };
        }
        
        /// <summary>
        /// Checks whether the "Use automatic configuration script" checkbox in IE Internet Options is enabled.
        ///
        /// Windows persists this toggle as the eighth byte of the DefaultConnectionSettings blob
        /// (HKCU\...\Internet Settings\Connections). Bit value 0x04 is set when the box is checked.
        /// Note that the AutoConfigURL value in the parent key is only the URL — Windows leaves it
        /// around when the user unchecks the toggle so they can re-enable without retyping it.
        /// </summary>
        private static bool IsPACScriptEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections");
                if (key == null) return false;

                // The flag byte sits at index 8, so a blob shorter than 9 bytes is treated as the
                // toggle being off rather than read out of range.
                if (key.GetValue("DefaultConnectionSettings") is not byte[] blob || blob.Length < 9)
                    return false;

                // Only bit 0x04 is tested; other bits in the same byte are ignored.
                return (blob[8] & 0x04) != 0;
            }
            catch
            {
                // Any registry failure counts as "script disabled", so DetectPACFileProxy then
                // reports no PAC at all.
                return false;
            }
        }

        /// <summary>
        /// Detects proxy settings from PAC file configuration
        /// </summary>
        private static ProxySettings DetectPACFileProxy()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                if (key == null) return new ProxySettings();

                // Check if PAC URL is configured
                if (key.GetValue("AutoConfigURL") is string pacUrl && !string.IsNullOrEmpty(pacUrl))
                {
                    // If the user has the "Use automatic configuration script" box unchecked, the URL
                    // stays in the registry but Windows ignores it. Honour that — otherwise the traditional
                    // proxy server is never reached and the user stays stuck.
                    if (!IsPACScriptEnabled())
                    {
                        Logger.Information("PAC URL present ({AutoConfigUrl}) but \"Use setup script\" toggle is Off — ignoring.", pacUrl);
                        return new ProxySettings();
                    }

                    Logger.Information("Found PAC file URL: {AutoConfigUrl}", pacUrl);

                    try
                    {
                        // GetSystemWebProxy evaluates the current user's system settings, not the
                        // AutoConfigURL string read above, so the proxy found here may come from
                        // another setting.
                        var systemProxy = System.Net.WebRequest.GetSystemWebProxy();
                        if (systemProxy != null)
                        {
                            // The update server address is used as the probe URI, so the answer
                            // reflects how the script routes that host and not others.
                            var testUri = new Uri(ApiUris.GetUpdateServerUri());
                            var resolved = systemProxy.GetProxy(testUri);

                            // Only treat as a real proxy redirect if the resolved target is a
                            // genuine proxy host, not just a passthrough of our own update URL.
                            // .NET's WebProxy.GetProxy returns the requested URI itself (or with
                            // a slashless variant) when there's no actual proxy.
                            bool isGenuineProxyRedirect =
                                resolved != testUri &&
                                !string.Equals(resolved.Host, testUri.Host, StringComparison.OrdinalIgnoreCase);

                            // Both checks must hold: an echo of the same host with a different
                            // path or port still counts as no proxy.
                            if (isGenuineProxyRedirect)
                            {
                                Logger.Information("PAC script resolved proxy: {ProxyUri}", resolved);

                                return new ProxySettings
                                {
                                    ProxyType = ProxyType.AutoDetect,
                                    ProxyAddress = resolved.Host,
                                    Port = resolved.Port > 0 ? resolved.Port : 8080,
                                    DetectionMethod = ProxyDetectionMethod.PACFile
                                };
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Failed to evaluate PAC file, returning AutoDetect mode");
                    }
                    
                    // If we found a PAC URL but couldn't evaluate it, still return AutoDetect with PAC method
                    return new ProxySettings
                    {
                        ProxyType = ProxyType.AutoDetect,
                        DetectionMethod = ProxyDetectionMethod.PACFile
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detecting PAC file from registry");
            }

            return new ProxySettings();
        }

        /// <summary>
        /// Detects Internet Explorer proxy settings from Windows Registry.
        /// This matches exactly what the UI shows as "Classic IO Proxy Settings".
        /// </summary>
        private static ProxySettings DetectInternetExplorerProxySettings()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                if (key == null) return new ProxySettings();

                // Check if proxy is enabled
                var proxyEnable = key.GetValue("ProxyEnable");
                int isEnabled = 0;
                if (proxyEnable is int val) isEnabled = val;

                // Only a DWORD equal to 1 counts as enabled; a missing value or a non-int type
                // such as a string leaves it at 0.
                if (isEnabled != 1) return new ProxySettings();

                // Get proxy server string
                var proxyServer = key.GetValue("ProxyServer") as string;
                if (string.IsNullOrEmpty(proxyServer)) return new ProxySettings();

                Logger.Information("Found IE proxy server string: {ProxyServer}", proxyServer);

                // Parse "host:port" format, from the http entry of a per-protocol list
                var match = Regex.Match(ProxyHelper.GetHttpProxyEntry(proxyServer), @"^([^:;]+):?(\d+)?$");
                if (!match.Success) return new ProxySettings();

                var host = match.Groups[1].Value;
                var portStr = match.Groups[2].Value;
                // int.Parse throws on a port too large for an int; the outer catch turns that into
                // an empty result. No range check to 65535 is made.
                var port = string.IsNullOrEmpty(portStr) ? 8080 : int.Parse(portStr);

                return new ProxySettings
                {
                    ProxyType = ProxyType.AutoDetect,  // Auto-detected from IE settings
                    ProxyAddress = host,
                    Port = port,
                    DetectionMethod = ProxyDetectionMethod.WindowsManualProxy
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detecting IE proxy from registry");
                return new ProxySettings();
            }
        }

        /// <summary>
        /// Detects modern Windows proxy settings (from Settings app) including PAC URL
        /// </summary>
        private static ProxySettings DetectModernWindowsProxySettings()
        {
            try
            {
                // Check WinHTTP settings first
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections");
                if (key == null) return new ProxySettings();

                var winHttpSettings = key.GetValue("WinHttpSettings") as byte[];
                // Offset 8 holds a flags DWORD, so at least 12 bytes are needed before it can be
                // read.
                if (winHttpSettings != null && winHttpSettings.Length >= 12)
                {
                    // Check if manual proxy is enabled (bit 1 = 0x02)
                    if ((BitConverter.ToInt32(winHttpSettings, 8) & 0x02) == 0x02)
                    {
                        // Parse the binary proxy settings
                        try
                        {
                            // Returning here also skips the outer fallthrough, with the same empty
                            // result.
                            if (winHttpSettings.Length < 16) return new ProxySettings();
                            var proxyLength = BitConverter.ToInt32(winHttpSettings, 12);
                            // The declared length must fit inside the blob; a negative, zero or
                            // oversized length is ignored rather than read past the end.
                            if (proxyLength > 0 && winHttpSettings.Length >= 16 + proxyLength)
                            {
                                var proxyData = Encoding.ASCII.GetString(winHttpSettings, 16, proxyLength);
                                // Trailing NULs are trimmed so that padding is not taken into the
                                // host name.
                                proxyData = proxyData.TrimEnd('\0');
                                
                                if (!string.IsNullOrEmpty(proxyData))
                                {
                                    Logger.Information("Found modern Windows proxy: {ProxyServer}", proxyData);
                                    
                                    // Parse proxy server string (format: "server:port" or just "server",
                                    // from the http entry of a per-protocol list)
                                    var match = Regex.Match(ProxyHelper.GetHttpProxyEntry(proxyData), @"^([^:;]+):?(\d+)?$");
                                    if (match.Success)
                                    {
                                        var host = match.Groups[1].Value;
                                        var portStr = match.Groups[2].Value;
                                        var port = string.IsNullOrEmpty(portStr) ? 8080 : int.Parse(portStr);
                                        
                                        return new ProxySettings
                                        {
                                            ProxyType = ProxyType.AutoDetect,
                                            ProxyAddress = host,
                                            Port = port,
                                            DetectionMethod = ProxyDetectionMethod.WindowsModernProxy
                                        };
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning(ex, "Failed to parse modern Windows proxy settings");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detecting modern Windows proxy from registry");
            }

            return new ProxySettings();
        }

        /// <summary>
        /// Detects proxy settings from the system default proxy configuration
        /// </summary>
        private static ProxySettings DetectSystemDefaultProxy()
        {
            try
            {
                var defaultProxy = System.Net.WebRequest.DefaultWebProxy;
                if (defaultProxy == null) return new ProxySettings();

                // Ask the default proxy how it would route a request to the local host
                var hostName = Dns.GetHostName();
                // The probe is this machine's own host name. With BypassProxyOnLocal behaviour a
                // local name may never be proxied, so this method can miss a proxy that other
                // hosts would use.
                var testUri = new Uri("http://" + hostName + "/");
                var resolved = defaultProxy.GetProxy(testUri);
                if (resolved == null) return new ProxySettings();

                bool isGenuineProxyRedirect =
                    resolved != testUri &&
                    !string.Equals(resolved.Host, testUri.Host, StringComparison.OrdinalIgnoreCase);

                if (isGenuineProxyRedirect)
                {
                    Logger.Information("System proxy reported: {ProxyUri}", resolved);

                    return new ProxySettings
                    {
                        ProxyType = ProxyType.AutoDetect,
                        ProxyAddress = resolved.Host,
                        Port = resolved.Port,
                        DetectionMethod = ProxyDetectionMethod.SystemDefault
                    };
                }

                return new ProxySettings();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detecting system default proxy");
                return new ProxySettings();
            }
        }

        /// <summary>
        /// Detects proxy settings using WPAD with PAC file download
        /// </summary>
        private static ProxySettings DetectWPADWithPACProxy()
        {
            try
            {
                // Get DNS domain for WPAD queries
                var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                
                if (!string.IsNullOrEmpty(domainName))
                {
                    // Construct WPAD URL: http://wpad.domain.com/wpad.dat
                    var wpadHost = $"wpad.{domainName}";
                    var wpadUrl = $"http://{wpadHost}/wpad.dat";
                    
                    Logger.Information("Attempting to download WPAD PAC file: {WpadUrl}", wpadUrl);
                    
                    // For .NET Framework, we can't directly download PAC files easily
                    // Instead, we'll check if .NET's automatic proxy detection is configured
                    try
                    {
                        // This blocks on DNS. A failure throws and is caught below, which yields
                        // an empty result.
                        var wpadHostEntry = Dns.GetHostEntry(wpadHost);
                        if (wpadHostEntry.AddressList.Length > 0)
                        {
                            Logger.Information("WPAD host resolved, attempting to use system proxy with WPAD");
                            
                            // Try to get system proxy which should use WPAD if configured
                            var systemProxy = System.Net.WebRequest.GetSystemWebProxy();
                            if (systemProxy != null)
                            {
                                var testUri = new Uri(ApiUris.GetUpdateServerUri());
                                var resolved = systemProxy.GetProxy(testUri);

                                // Reject the no-op case where .NET just echoes the requested URI
                                // back (it does so even when there is no proxy in the loop).
                                bool isGenuineProxyRedirect =
                                    resolved != testUri &&
                                    !string.Equals(resolved.Host, testUri.Host, StringComparison.OrdinalIgnoreCase);

                                if (isGenuineProxyRedirect)
                                {
                                    Logger.Information("WPAD PAC resolved proxy: {ProxyUri}", resolved);
                                    
                                    return new ProxySettings
                                    {
                                        ProxyType = ProxyType.AutoDetect,
                                        ProxyAddress = resolved.Host,
                                        Port = resolved.Port > 0 ? resolved.Port : 8080,
                                        DetectionMethod = ProxyDetectionMethod.WPADWithPAC
                                    };
                                }
                            }
                            
                            // If no specific proxy determined, return AutoDetect mode
                            return new ProxySettings
                            {
                                ProxyType = ProxyType.AutoDetect,
                                DetectionMethod = ProxyDetectionMethod.WPADWithPAC
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Failed to process WPAD PAC file");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during WPAD PAC detection");
            }

            return new ProxySettings();
        }
        
        /// <summary>
        /// Detects proxy settings using WPAD (Web Proxy Auto-Discovery)
        /// </summary>
        private static ProxySettings DetectWPADProxy()
        {
            try
            {
                // Get DNS domain for WPAD queries
                var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                
                if (!string.IsNullOrEmpty(domainName))
                {
                    // Try common WPAD hostnames
                    var wpadHost = $"wpad.{domainName}";
                    
                    Logger.Information("Attempting to resolve WPAD host: {WpadHost}", wpadHost);
                    
                    try
                    {
                        // Any exception, including the "no such host" case, is swallowed silently
                        // so that it does not appear as an error in the log.
                        var result = Dns.GetHostEntry(wpadHost);
                        if (result.AddressList.Length > 0)
                        {
                            Logger.Information("WPAD host resolved: {WpadHost}", wpadHost);
                            
                            // For WPAD, we detected the wpad host but don't have the actual proxy
                            // We return AutoDetect type but with unknown proxy settings
                            return new ProxySettings
                            {
                                ProxyType = ProxyType.AutoDetect,
                                DetectionMethod = ProxyDetectionMethod.WPADDiscovery
                            };
                        }
                    }
                    catch
                    {
                        // DNS resolution failed, which is normal if WPAD is not configured
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during WPAD detection");
            }

            return new ProxySettings();
        }

        /// <summary>
        /// Detects proxy settings from environment variables
        /// </summary>
        private static ProxySettings DetectEnvironmentProxy()
        {
            try
            {
                // Check common proxy environment variables
                var httpProxy = Environment.GetEnvironmentVariable("HTTP_PROXY") ?? Environment.GetEnvironmentVariable("http_proxy");
                var httpsProxy = Environment.GetEnvironmentVariable("HTTPS_PROXY") ?? Environment.GetEnvironmentVariable("https_proxy");
                // HTTPS_PROXY wins over HTTP_PROXY whenever both are set.
                var allProxy = httpsProxy ?? httpProxy;

                if (string.IsNullOrEmpty(allProxy)) return new ProxySettings();

                // Credentials embedded in the value are masked before logging
                Logger.Information("Found environment proxy value: {ProxyUrl}", Regex.Replace(allProxy, @"[^/]*@", "***@"));

                // Parse proxy URL (supports http://host:port or just host:port)
                if (!allProxy.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !allProxy.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    allProxy = "http://" + allProxy;
                }

                if (Uri.TryCreate(allProxy, UriKind.Absolute, out var uri))
                {
                    return new ProxySettings
                    {
                        ProxyType = ProxyType.AutoDetect,  // Auto-detected from environment variables
                        ProxyAddress = uri.Host,
                        Port = uri.Port != -1 ? uri.Port : 8080,
                        DetectionMethod = ProxyDetectionMethod.EnvironmentVariable
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detecting environment proxy");
            }

            return new ProxySettings();
        }

        /// <summary>
        /// Tests if detected proxy settings work by making a test request
        /// </summary>
        /// <param name="settings">Proxy settings to test</param>
        /// <param name="testUrl">URL to test connection with (defaults to HTTPBin)</param>
        /// <returns>True if connection test succeeds, false otherwise</returns>
        public static async System.Threading.Tasks.Task<bool> TestProxyConnection(ProxySettings settings, string testUrl = "https://httpbin.org/get")
        {
            try
            {
                Logger.Information("Testing proxy connection: {Summary}", settings.GetDisplaySummary());

                using var handler = new System.Net.Http.HttpClientHandler();

                // Configure proxy based on settings type
                if (settings.ProxyType == ProxyType.Manual)
                {
                    var proxy = settings.CreateWebProxy();
                    if (proxy != null)
                    {
                        handler.Proxy = proxy;
                        handler.UseProxy = true;
                    }
                }
                else if (settings.ProxyType == ProxyType.AutoDetect)
                {
                    handler.UseDefaultCredentials = true;
                    handler.UseProxy = true;
                }

                using var client = new System.Net.Http.HttpClient(handler);
                // A 10-second timeout surfaces as an exception, which is caught and reported as a
                // failed test.
                client.Timeout = TimeSpan.FromSeconds(10);

                var response = await client.GetAsync(testUrl);
                // Any non-2xx answer counts as failure, including a 407 from a proxy that needs
                // credentials.
                var success = response.IsSuccessStatusCode;

                Logger.Information("Proxy test result: {Result} - Status: {Status}", 
                    success ? "Success" : "Failed", response.StatusCode);

                return success;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Proxy test failed");
                return false;
            }
        }

        /// <summary>
        /// Attempts to detect proxy settings and test their validity
        /// </summary>
        /// <param name="testUrl">URL to test connection with</param>
        /// <returns>ProxySettings object with detected valid configuration</returns>
        public static async System.Threading.Tasks.Task<ProxySettings> DetectAndTestProxy(string testUrl = "https://httpbin.org/get")
        {
            // Task.Run moves the blocking registry, DNS and WPAD work off the caller's thread, for
            // example the UI thread.
            return await System.Threading.Tasks.Task.Run(async () =>
            {
                var detectedSettings = DetectProxySettings();
                
                if (detectedSettings.ProxyType != ProxyType.None)
                {
                    Logger.Information("Testing detected proxy settings...");
                    
                    if (await TestProxyConnection(detectedSettings, testUrl))
                    {
                        Logger.Information("Detected proxy settings work!");
                        return detectedSettings;
                    }
                    else
                    {
                        Logger.Information("Detected proxy settings don't work");
                    }
                }

                // Settings that were found but failed the test are discarded, so a caller cannot
                // tell "no proxy" from "proxy unreachable".
                return new ProxySettings { ProxyType = ProxyType.None };
            });
        }

        /// <summary>
        /// Attempts to detect proxy settings using all available methods in order of priority
        /// </summary>
        /// <returns>ProxySettings object with detected configuration, or ProxySettings with None type if no proxy detected</returns>
        public static ProxySettings? DetectProxyFromAllMethods()
        {
            // This is a shorter chain than DetectProxySettings: it skips the modern settings, PAC
            // and WPAD-with-PAC checks. The two methods can therefore disagree on the same
            // machine.
            Logger.Information("=== Starting automatic proxy detection ===");
            
            // Method 1: Check Internet Explorer proxy settings
            var ieProxy = DetectInternetExplorerProxySettings();
            if (ieProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found proxy via IE settings: {Summary}", ieProxy.GetDisplaySummary());
                return ieProxy;
            }
            Logger.Information("No IE proxy settings found");
            
            // Method 2: Check environment variables
            var envProxy = DetectEnvironmentProxy();
            if (envProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found proxy via environment variables: {Summary}", envProxy.GetDisplaySummary());
                return envProxy;
            }
            Logger.Information("No environment proxy found");
            
            // Method 3: Check system default proxy
            var systemProxy = DetectSystemDefaultProxy();
            if (systemProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found proxy via system default: {Summary}", systemProxy.GetDisplaySummary());
                return systemProxy;
            }
            Logger.Information("No system default proxy found");
            
            // Method 4: Check WPAD discovery
            var wpadProxy = DetectWPADProxy();
            if (wpadProxy.ProxyType != ProxyType.None)
            {
                Logger.Information("Found proxy via WPAD: {Summary}", wpadProxy.GetDisplaySummary());
                return wpadProxy;
            }
            Logger.Information("No WPAD proxy detected");
            
            Logger.Information("=== Proxy detection completed: no proxy found ===");
            return new ProxySettings { ProxyType = ProxyType.None };
        }
    }
}
