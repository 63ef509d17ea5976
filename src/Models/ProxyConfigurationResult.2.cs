namespace ProxyFramework.Models
{
    /// <summary>
    /// Specifies the proxy mode in the ProxyFramework ecosystem.
    /// </summary>
    public enum ProxyType
    {
        /// <summary>No proxy — direct connection.</summary>
        None = 0,

        /// <summary>
        /// Automatically detect proxy via WPAD, PAC file, or system settings.
        /// </summary>
        AutoDetect = 1,

        /// <summary>
        /// User-specified proxy server with address and port.
        /// Username and password are optional.
        /// </summary>
        Manual = 2
    }

    /// <summary>
    /// Specifies how the proxy was discovered.
    /// </summary>
    public enum ProxyDetectionMethod
    {
        /// <summary>
        /// Numeric values may be persisted, so keep them stable and add new members at the end.
        /// </summary>
        None = 0,
        WindowsManualProxy = 1,
        WindowsModernProxy = 2,
        EnvironmentVariable = 3,
        PACFile = 4,
        SystemDefault = 5,
        WPADWithPAC = 6,
        WPADDiscovery = 7,
        UserConfigured = 8
    }
}
