namespace ProxyFramework.Models
{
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
