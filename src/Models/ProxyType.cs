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
}
