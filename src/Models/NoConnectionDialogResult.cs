namespace ProxyFramework.Models
{
    /// <summary>
    /// Specifies the user's choice in the No Connection dialog.
    /// </summary>
    public enum NoConnectionDialogResult
    {
        /// <summary>User cancelled the proxy configuration process.</summary>
        Cancel = 0,

        /// <summary>User wants to retry the connection.</summary>
        Retry = 1,

        /// <summary>User wants to configure proxy settings.</summary>
        ConfigureProxy = 2
    }
}
