using System;
using System.Net;

namespace ProxyFramework.Models
{
    /// <summary>
    /// Represents proxy configuration settings for network connections.
    /// Supports multiple proxy types including manual configuration and auto-detection.
    /// </summary>
    public class ProxySettings
    {
        /// <summary>
        /// Gets or sets the type of proxy configuration to use.
        /// </summary>
        public ProxyType ProxyType { get; set; }
        
        /// <summary>
        /// Gets or sets the proxy server hostname or IP address.
        /// </summary>
        public string ProxyAddress { get; set; }
        
        /// <summary>
        /// Gets or sets the proxy server port number.
        /// </summary>
        public int Port { get; set; }
        
        /// <summary>
        /// Gets or sets the username for proxy authentication.
        /// </summary>
        public string Username { get; set; }
        
        /// <summary>
        /// Gets or sets the password for proxy authentication.
        /// </summary>
        public string Password { get; set; }
        
        /// <summary>
        /// Gets or sets the method used to detect the proxy settings.
        /// </summary>
        public ProxyDetectionMethod DetectionMethod { get; set; }

        /// <summary>
        /// Initializes a new instance of the ProxySettings class with default values.
        /// </summary>
        public ProxySettings()
        {
            ProxyType = ProxyType.None;
            ProxyAddress = string.Empty;
            // The 8080 default stays even when ProxyType is None, so Port alone does not mean a
            // proxy is set.
            Port = 8080;
            Username = string.Empty;
            Password = string.Empty;
            DetectionMethod = ProxyDetectionMethod.None;
        }

        /// <summary>
        /// Creates a WebProxy object from these proxy settings for use with .NET framework.
        /// </summary>
        /// <returns>Configured WebProxy instance or null if no proxy is configured</returns>
        public IWebProxy? CreateWebProxy()
        {
            try
            {
                // && binds tighter than ||, so this reads as (not Manual and not AutoDetect) or
                // blank address: either condition alone gives null.
                if (ProxyType != ProxyType.Manual && ProxyType != ProxyType.AutoDetect || string.IsNullOrWhiteSpace(ProxyAddress))
                    return null;

                System.Uri proxyUri;
                try
                {
                    // UriBuilder throws on an invalid host or on a port outside 0-65535, and that
                    // is caught as null.
                    var builder = new UriBuilder("http", ProxyAddress, Port);
                    proxyUri = builder.Uri;
                }
                catch
                {
                    return null;
                }

                var proxy = new WebProxy(proxyUri)
                {
                    BypassProxyOnLocal = true,
                    UseDefaultCredentials = false
                };

                // Credentials are attached only when a username is present; a password without a
                // username is ignored.
                if (!string.IsNullOrEmpty(Username))
                {
                    proxy.Credentials = new NetworkCredential(Username, Password);
                }

                return proxy;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Generates a human-readable summary of the proxy settings.
        /// </summary>
        /// <returns>Formatted string describing the current proxy configuration</returns>
        public string GetDisplaySummary()
        {
            if (ProxyType == ProxyType.None)
                return "No proxy";
                
            if (ProxyType == ProxyType.AutoDetect)
            {
                var method = GetDetectionMethodDisplay();
                var hasCredentials = !string.IsNullOrEmpty(Username);
                
                if (!string.IsNullOrEmpty(ProxyAddress))
                {
                    return $"Auto-detect via {method} ({ProxyAddress}:{Port}, Credentials: {(hasCredentials ? "Yes" : "No")})";
                }
                else
                {
                    // An AutoDetect result from PAC or WPAD with no resolved host is shown this
                    // way, even though a script may be in use.
                    return $"Auto-detect via {method} (No proxy detected, Credentials: {(hasCredentials ? "Yes" : "No")})";
                }
            }
            
            if (ProxyType == ProxyType.Manual)
            {
                var hasCredentials = !string.IsNullOrEmpty(Username);
                // Only show detection method if it's different from what we're showing
                var detectionInfo = DetectionMethod == ProxyDetectionMethod.UserConfigured 
                    ? "" 
                    : $" [Detected: {GetDetectionMethodDisplay()}]";
                return $"{ProxyAddress}:{Port} (Credentials: {(hasCredentials ? "Yes" : "No")}){detectionInfo}";
            }
                
            return "Unknown";
        }
        
        /// <summary>
        /// Converts an enum detection method to a user-friendly display string.
        /// </summary>
        /// <returns>Human-readable description of the detection method</returns>
        private string GetDetectionMethodDisplay()
        {
            switch (DetectionMethod)
            {
                case ProxyDetectionMethod.None:
                    return "No Detection";
                
                case ProxyDetectionMethod.WindowsManualProxy:
                    return "Windows Manual Proxy";
                    
                case ProxyDetectionMethod.WindowsModernProxy:
                    return "Windows Settings App";
                    
                case ProxyDetectionMethod.EnvironmentVariable:
                    return "Environment Variable";
                    
                case ProxyDetectionMethod.PACFile:
                    return "PAC File";
                    
                case ProxyDetectionMethod.SystemDefault:
                    return "System Default";
                    
                case ProxyDetectionMethod.WPADWithPAC:
                    return "WPAD with PAC";
                    
                case ProxyDetectionMethod.WPADDiscovery:
                    return "WPAD Discovery";
                    
                case ProxyDetectionMethod.UserConfigured:
                    return "User Configured";
                    
                default:
                    return "Unknown Method";
            }
        }
    }
}
