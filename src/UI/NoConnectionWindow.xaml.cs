using System;
using System.Windows;
using System.Diagnostics;
using System.Windows.Documents;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using ProxyFramework.Models;
using System.Windows.Navigation;

namespace ProxyFramework.UI
{
    /// <summary>
    /// Interaction logic for NoConnectionWindow.xaml
    /// </summary>
    public partial class NoConnectionWindow : Window
    {
        // Windows API for window styles and the system menu
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        
        [DllImport("user32.dll")]
        private static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);
        
        [DllImport("user32.dll")]
        private static extern bool DrawMenuBar(IntPtr hWnd);
        
        /// <summary>
        /// These are standard Win32 values for the window style index, the title-bar button bits
        /// and the Close system command.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x00000000;

        /// <summary>
        /// Result of the user's choice from the dialog.
        /// </summary>
        public NoConnectionDialogResult UserChoice { get; private set; }

        /// <summary>
        /// Path to the detailed log file to open when user clicks Details.
        /// </summary>
        public string? LogFilePath { get; set; }
        
        /// <summary>
        /// Path to the zip file that was automatically created, to open when user clicks the zip file link.
        /// </summary>
        public string? ZipFilePath { get; set; }
        
        /// <summary>
        /// Indicates whether remote support is currently disabled (determines button text).
        /// </summary>
        public bool RemoteSupportCurrentlyDisabled { get; set; }
        
        /// <summary>
        /// Indicates whether the user toggled remote support.
        /// </summary>
        public bool RemoteSupportToggled { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoConnectionWindow"/> class.
        /// </summary>
        public NoConnectionWindow()
        {
            // The labels use DynamicResource, so dictionaries merged after InitializeComponent
            // still update the text that is already bound.
            InitializeComponent();

            // Ensure translations are applied
            {
                var culture = System.Globalization.CultureInfo.CurrentUICulture;
                // Try specific culture first, then language-only, then fallback to en-US
                var cultures = new[] { culture.Name, culture.TwoLetterISOLanguageName, "en-US" };
                var dict = new System.Windows.ResourceDictionary();
                string assemblyName = typeof(NoConnectionWindow).Assembly.GetName().Name;
                bool loaded = false;
                
                foreach (var cult in cultures)
                {
                    if (string.IsNullOrWhiteSpace(cult))
                        continue;
                    
                    // Use absolute pack URI: pack://application:,,,/AssemblyName;component/i18N/language-code/filename.xaml
                    string uri = $"pack://application:,,,/{assemblyName};component/i18N/{cult}/NoConnectionWindow.{cult}.xaml";
                    try
                    {
                        // Setting Source throws when no dictionary exists for that culture, which
                        // moves the loop on to the next name.
                        dict = new System.Windows.ResourceDictionary { Source = new Uri(uri, UriKind.Absolute) };
                        // Clearing first keeps exactly one language dictionary merged, so keys
                        // cannot resolve from an earlier culture.
                        Resources.MergedDictionaries.Clear();
                        Resources.MergedDictionaries.Add(dict);
                        loaded = true;
                        break;
                    }
                    catch
                    {
                        // Try next culture
                        continue;
                    }
                }
                
                // Final fallback to en-US
                if (!loaded)
                {
                    try
                    {
                        // This is reached only when all three pack URIs failed, including the
                        // absolute en-US one.
                        dict.Source = new Uri("../i18N/en-US/NoConnectionWindow.en-US.xaml", UriKind.Relative);
                        Resources.MergedDictionaries.Clear();
                        Resources.MergedDictionaries.Add(dict);
                    }
                    catch
                    {
                        // Keep the window's current resources
                    }
                }

                if (Resources.Contains("NoConnectionWindow.Title"))
                {
                    // The XAML Title is a literal rather than a resource, so the translation has
                    // to be copied in here.
                    Title = (string)Resources["NoConnectionWindow.Title"];
                }
            }
            
            // Update toggle button text after resources are loaded
            Loaded += NoConnectionWindow_Loaded;
        }
        
        /// <summary>
        /// Updates the toggle button text based on current remote support state.
        /// </summary>
        private void NoConnectionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs at Loaded rather than in the constructor, because the caller sets
            // RemoteSupportCurrentlyDisabled after construction.
            UpdateToggleButtonText();
        }
        
        /// <summary>
        /// Updates the toggle button text based on current remote support state.
        /// </summary>
        private void UpdateToggleButtonText()
        {
            if (ToggleRemoteSupportButton != null && Resources != null)
            {
                var enableKey = "NoConnectionWindow.EnableRemoteSupportButton";
                var disableKey = "NoConnectionWindow.DisableRemoteSupportButton";
                
                // The button offers the opposite of the current state; if the key is missing, the
                // button stays without text.
                if (RemoteSupportCurrentlyDisabled)
                {
                    if (Resources.Contains(enableKey))
                    {
                        ToggleRemoteSupportButton.Content = Resources[enableKey];
                    }
                }
                else
                {
                    if (Resources.Contains(disableKey))
                    {
                        ToggleRemoteSupportButton.Content = Resources[disableKey];
                    }
                }
            }
        }

        /// <summary>
        /// Hides the minimize and maximize buttons and removes the Close item from the system menu.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                int currentStyle = GetWindowLong(hwnd, GWL_STYLE);
                // Remove WS_MINIMIZEBOX and WS_MAXIMIZEBOX flags (hides minimize and maximize buttons)
                currentStyle &= ~WS_MINIMIZEBOX;
                currentStyle &= ~WS_MAXIMIZEBOX;
                // Clearing the two style bits hides the minimize and maximize buttons; the result
                // of SetWindowLong is not checked.
                SetWindowLong(hwnd, GWL_STYLE, currentStyle);
                
                // Remove close menu item (disables the close button)
                IntPtr hMenu = GetSystemMenu(hwnd, false);
                if (hMenu != IntPtr.Zero)
                {
                    // Removing SC_CLOSE disables the title-bar close button and Alt+F4, so the
                    // dialog ends only through its buttons or Esc via IsCancel.
                    RemoveMenu(hMenu, SC_CLOSE, MF_BYCOMMAND);
                    DrawMenuBar(hwnd);
                }
            }
            catch
            {
                // If changing the window chrome fails, continue - this is not critical
            }
        }

        /// <summary>
        /// Handles the click event of the Configure Proxy Settings button.
        /// </summary>
        private void ProxySettingsButton_Click(object sender, RoutedEventArgs e)
        {
            UserChoice = NoConnectionDialogResult.ConfigureProxy;
            // Setting DialogResult already closes a window shown with ShowDialog.
            DialogResult = true;
            Close();
        }
        
        /// <summary>
        /// Handles the click event of the Toggle Remote Support button.
        /// Closes the dialog and signals that remote support should be toggled.
        /// </summary>
        private void ToggleRemoteSupportButton_Click(object sender, RoutedEventArgs e)
        {
            // UserChoice is left at its default here, so callers must check RemoteSupportToggled
            // before they read UserChoice.
            RemoteSupportToggled = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Handles the click event of the Retry button.
        /// </summary>
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            UserChoice = NoConnectionDialogResult.Retry;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Handles the click event of the Cancel button.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            UserChoice = NoConnectionDialogResult.Cancel;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Gets whether the user checked "Don't show this again" checkbox.
        /// </summary>
        public bool DontShowAgain => DontShowAgainCheckBox.IsChecked == true;

        /// <summary>
        /// Handles the ContentRendered event to update dynamic content that needs controls.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            
            // Update log file link
            if (!string.IsNullOrEmpty(LogFilePath) && LogFilePathText != null)
            {
                // Only the file name is shown; the click handler still uses the full path.
                LogFilePathText.Text = Path.GetFileName(LogFilePath);
            }
            
            // Add zip file link if available
            if (!string.IsNullOrEmpty(ZipFilePath) && MessageTextBlock != null && Line4Break != null)
            {
                // The list copy is only for locating Line4Break; the edits below go to the live
                // collection.
                var inlines = MessageTextBlock.Inlines.ToList();
                int line4Index = inlines.IndexOf(Line4Break);
                if (line4Index >= 0)
                {
                    // Remove the static line 4 break
                    MessageTextBlock.Inlines.Remove(Line4Break);
                    
                    // Add two line breaks to match original spacing
                    MessageTextBlock.Inlines.Add(new LineBreak());
                    MessageTextBlock.Inlines.Add(new LineBreak());
                    
                    // Add dynamic line 4 with clickable link
                    var line4Text = Resources.Contains("NoConnectionWindow.Line4") 
                        ? (string)Resources["NoConnectionWindow.Line4"] 
                        : "For assistance resolving network check failure, send";
                    
                    MessageTextBlock.Inlines.Add(new Run(line4Text));
                    MessageTextBlock.Inlines.Add(new Run(" "));
                    
                    // Clickable zip file link
                    var zipLink = new Hyperlink(new Run(Path.GetFileName(ZipFilePath)));
                    // The zip link is built in code, so its handler is attached here rather than
                    // in XAML.
                    zipLink.Click += ZipFileLink_Click;
                    MessageTextBlock.Inlines.Add(zipLink);
                    
                    MessageTextBlock.Inlines.Add(new Run(" "));
                    
                    var line4End = Resources.Contains("NoConnectionWindow.Line4End") 
                        ? (string)Resources["NoConnectionWindow.Line4End"] 
                        : "to support@vendor.example.";
                    MessageTextBlock.Inlines.Add(new Run(line4End));
                }
            }
            
            // Add Data Sync only info message at the end
            if (MessageTextBlock != null)
            {
                // Add two full line breaks for extra spacing
                MessageTextBlock.Inlines.Add(new LineBreak());
                // This block runs whether or not a zip path was given, so the Data Sync note
                // always ends the message.
                MessageTextBlock.Inlines.Add(new LineBreak());
                
                // Each hard-coded English string is used only when the merged dictionary lacks the
                // key.
                var dataSyncInfo = Resources.Contains("NoConnectionWindow.DataSyncOnlyInfo")
                    ? (string)Resources["NoConnectionWindow.DataSyncOnlyInfo"]
                    : "To proceed with \'Data Sync only\' pre-install check and installation, click 'Disable Remote Support' button. Note: If your instrument only supports the Remote Support feature, the installation will fail during instrument validation.";
                
                MessageTextBlock.Inlines.Add(new Run(dataSyncInfo));
            }
        }

        /// <summary>
        /// Handles the click event of the log file hyperlink.
        /// Opens the detailed log file using the Windows default editor.
        /// </summary>
        private void LogFileLink_Click(object sender, RoutedEventArgs e)
        {
            // When the path is empty or the file is gone, the click does nothing and shows no
            // message.
            if (!string.IsNullOrEmpty(LogFilePath) && File.Exists(LogFilePath))
            {
                try
                {
                    // Open log file with default editor (e.g., Notepad)
                    var psi = new ProcessStartInfo(LogFilePath)
                    {
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    // If opening fails, log the error but don't crash
                    ProxyFramework.Helpers.ProxyHelper.Logger?.Warning(ex, "Failed to open log file: {LogFilePath}", LogFilePath);
                }
            }
        }
        
        /// <summary>
        /// Handles the click event of the zip file hyperlink.
        /// Opens Windows Explorer and selects the zip file.
        /// </summary>
        private void ZipFileLink_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(ZipFilePath) && File.Exists(ZipFilePath))
            {
                try
                {
                    // Open Windows Explorer and select the file
                    var psi = new ProcessStartInfo("explorer.exe", $"/select,\"{ZipFilePath}\"")
                    {
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    // If opening fails, log the error but don't crash
                    ProxyFramework.Helpers.ProxyHelper.Logger?.Warning(ex, "Failed to open zip file location: {ZipFilePath}", ZipFilePath);
                }
            }
        }
        
        /// <summary>
        /// Handles the click event of hyperlinks in the dialog.
        /// Opens URLs in the default browser.
        /// </summary>
        private void RemoteSupportLink_Click(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URL to the default browser instead of trying to run it
                // as a program.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                // Handled is set only after a successful start; a failure is swallowed and the
                // dialog stays as it is.
                e.Handled = true;
            }
            catch
            {
                // If opening fails, silently fail to avoid disrupting the dialog
            }
        }
        
        /// <summary>
        /// Handles the click event of hyperlinks in the dialog.
        /// Opens URLs in the default browser.
        /// </summary>
        private void DiagnosticSupportLink_Click(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Same handling as the remote-support link: the default browser opens, and any
                // failure is ignored.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch
            {
                // If opening fails, silently fail to avoid disrupting the dialog
            }
        }
    }
}
