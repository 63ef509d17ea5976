namespace ProxyFramework.Models
{
    /// <summary>
    /// Represents the result from the NoConnectionWindow dialog
    /// </summary>
    public class NoConnectionWindowResult
    {
        /// <summary>
        /// User's choice from the dialog
        /// </summary>
        public NoConnectionDialogResult UserChoice { get; set; }

        /// <summary>
        /// Whether the user checked "Don't show this again"
        /// </summary>
        public bool DontShowAgain { get; set; }

        /// <summary>
        /// Whether the proxy dialog was shown during this interaction
        /// </summary>
        public bool ProxyDialogShown { get; set; }

        /// <summary>
        /// Whether proxy configuration was changed during this interaction
        /// </summary>
        public bool ProxyConfigurationChanged { get; set; }

        /// <summary>
        /// New proxy settings if the user configured proxy
        /// </summary>
        public ProxySettings? NewProxySettings { get; set; }
        
        /// <summary>
        /// Whether remote support has been disabled during this interaction
        /// </summary>
        public bool RemoteSupportDisabled { get; set; }

        /// <summary>
        /// Defaults to Cancel, so a dialog closed without an explicit choice reads as a cancel.
        /// </summary>
        public NoConnectionWindowResult()
        {
            // Cancel is the value the result carries until the dialog sets another choice.
            UserChoice = NoConnectionDialogResult.Cancel;
            DontShowAgain = false;
            ProxyDialogShown = false;
            ProxyConfigurationChanged = false;
            NewProxySettings = null;
            RemoteSupportDisabled = false;
        }
    }
}
