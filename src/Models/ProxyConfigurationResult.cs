namespace ProxyFramework.Models
{
    /// <summary>
    /// Comprehensive result from proxy-aware connection attempts
    /// Tracks detailed connection testing results and user interaction outcomes
    /// </summary>
    public class ProxyConfigurationResult
    {
        /// <summary>
        /// Result of initial direct connection test (no proxy)
        /// </summary>
        public bool InitialConnectionSuccess { get; set; }

        /// <summary>
        /// Result of connection test with existing proxy settings (if any)
        /// </summary>
        public bool ExistingProxyConnectionSuccess { get; set; }

        /// <summary>
        /// Result of final connection test after user configuration (if any)
        /// </summary>
        public bool FinalConnectionSuccess { get; set; }

        /// <summary>
        /// Whether the connection requires proxy configuration
        /// </summary>
        public bool ProxyRequired { get; set; }

        /// <summary>
        /// Configured proxy settings if applicable (preserves existing user configuration)
        /// </summary>
        public ProxySettings ProxySettings { get; set; }

        /// <summary>
        /// URL that was tested for connectivity
        /// </summary>
        public string TestUrl { get; set; } = string.Empty;

        /// <summary>
        /// Whether the NoConnectionWindow was displayed to the user
        /// </summary>
        public bool NoConnectionDialogShown { get; set; }

        /// <summary>
        /// Result from NoConnectionWindow if it was shown
        /// </summary>
        public NoConnectionDialogResult NoConnectionResult { get; set; }

        /// <summary>
        /// Whether the proxy configuration dialog was opened by the user
        /// </summary>
        public bool ProxyDialogShown { get; set; }

        /// <summary>
        /// Whether proxy settings were actually changed by the user in the proxy dialog
        /// </summary>
        public bool ProxyConfigurationChanged { get; set; }

        /// <summary>
        /// Whether the user cancelled the entire connection process
        /// </summary>
        public bool UserCancelledProcess { get; set; }

        /// <summary>
        /// Whether the user selected 'Don't show this again' option
        /// </summary>
        public bool DontShowAgainSelected { get; set; }

        /// <summary>
        /// ProxySettings starts as a non-null None instance, so callers can read it without a null
        /// check.
        /// </summary>
        public ProxyConfigurationResult()
        {
            TestUrl = string.Empty;
            ProxySettings = new ProxySettings();
        }

        /// <summary>
        /// Gets a summary of the user interaction for logging purposes
        /// </summary>
        public string GetUserActionSummary()
        {
            // The checks run in priority order; the first match wins. A cancelled process is
            // reported as such even if a later connection succeeded.
            if (UserCancelledProcess)
                return "User cancelled the connection process";
            
            if (!NoConnectionDialogShown && FinalConnectionSuccess)
                return "Connection successful without user intervention";
            
            if (NoConnectionDialogShown && NoConnectionResult == NoConnectionDialogResult.Retry && FinalConnectionSuccess)
                return "User retried connection successfully";
            
            if (ProxyConfigurationChanged && FinalConnectionSuccess)
                return "User configured proxy settings and connection succeeded";
            
            // This is reached only when the connection still failed or no earlier case matched.
            if (ProxyDialogShown && !ProxyConfigurationChanged)
                return "User opened proxy settings but made no changes";
            
            // This catch-all also covers the case where no dialog was shown and the connection
            // failed.
            return "Connection failed despite user intervention";
        }

        /// <summary>
        /// Gets a comprehensive summary of all connection attempts for debugging
        /// </summary>
        public string GetSummary()
        {
            var parts = new System.Collections.Generic.List<string>();
            
            // Only the earliest successful stage is reported; later successes are not listed.
            if (InitialConnectionSuccess)
                parts.Add("Direct connection successful");
            else if (ExistingProxyConnectionSuccess)
                parts.Add("Connection successful with existing proxy");
            else if (FinalConnectionSuccess)
                parts.Add("Connection successful after user configuration");
            else
                parts.Add("Connection failed");
                
            if (NoConnectionDialogShown)
                parts.Add($"No connection dialog: {NoConnectionResult}");
                
            if (ProxyDialogShown)
                parts.Add(ProxyConfigurationChanged ? "Proxy configured" : "Proxy dialog cancelled");
                
            return string.Join(", ", parts);
        }
    }
}
