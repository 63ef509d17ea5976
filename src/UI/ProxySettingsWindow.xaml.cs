/*
 * Shows a modal WPF dialog where the user chooses no proxy, an auto-detected proxy, or a manual
 * host and port, with optional credentials, and saves that choice through ProxyHelper. The
 * constructor merges the first localized resource dictionary that loads and then fills the
 * controls from the saved settings. The radio and checkbox handlers keep the group boxes enabled
 * or visible to match the selection. Choosing auto-detect reads the registry and then the system
 * web proxy, caching the found host and port in fields that GetProxySettings returns. OK validates
 * manual input, saves, and closes with DialogResult true.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ProxyFramework.Helpers;
using ProxyFramework.Models;
using Serilog;

namespace ProxyFramework.UI
{
    /// <summary>
    /// Proxy settings dialog with localized resources.
    /// </summary>
    public partial class ProxySettingsWindow : Window
    {
        /// <summary>
        /// Set only by the constructor; it decides whether InstallationMessageTextBlock may be
        /// shown, both when the auth checkbox changes and in LoadProxyForCredentialEntry.
        /// </summary>
        private bool _showInstallationMessage = false;

        /// <summary>
        /// Win32 values used in OnSourceInitialized to clear the minimize and maximize style bits
        /// and to remove Close from the window's system menu.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x00000000;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DrawMenuBar(IntPtr hWnd);

        /// <summary>
        /// Last host and port found by auto-detection (or injected by LoadProxyForCredentialEntry),
        /// saved as-is when auto-detect is selected; an empty host with 8080 means nothing was
        /// found.
        /// </summary>
        private string _detectedProxyHost = string.Empty;
        private int _detectedProxyPort = 8080;

        /// <summary>
        /// Initializes a new instance of <see cref="ProxySettingsWindow"/>.
        /// </summary>
        public ProxySettingsWindow(bool showInstallationMessage = false)
        {
            // Stored before settings are loaded, because LoadSavedSettings sets the auth checkbox,
            // and the AuthCheckBox_Changed handler that this fires reads this flag.
            _showInstallationMessage = showInstallationMessage;
            InitializeComponent();

            // Resources must be merged before LoadSavedSettings, since checking the auto-detect
            // radio runs detection, which formats label text from these resource strings; without
            // them the lookup is null and the label would simply be collapsed.
            LoadLocalizationResources();
            LoadSavedSettings();
        }

        private void LoadLocalizationResources()
        {
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            var locAssemblyName = typeof(ProxySettingsWindow).Assembly.GetName().Name;
            // Candidates are tried in the order ProxyHelper returns them, and the first dictionary
            // that loads wins.
            var candidates = ProxyHelper.GetCultureCandidates(culture);

            var dict = new ResourceDictionary();
            bool merged = false;

            foreach (var candidate in candidates)
            {
                // Blank candidates are skipped so they cannot build a malformed URI.
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                var uriString = $"pack://application:,,,/{locAssemblyName};component/i18n/{candidate}/ProxySettingsWindow.{candidate}.xaml";
                
                try
                {
                    // Assigning Source loads the XAML at once, so a missing resource throws here;
                    // the catch then moves on to the next candidate, and dict keeps its earlier
                    // empty instance.
                    dict = new ResourceDictionary { Source = new Uri(uriString, UriKind.Absolute) };
                    Resources.MergedDictionaries.Clear();
                    Resources.MergedDictionaries.Add(dict);
                    merged = true;
                    break;
                }
                catch { continue; }
            }

            // If no candidate loaded, the en-US file is tried by relative URI; a failure there
            // leaves the window with no merged strings.
            if (!merged)
            {
                try
                {
                    dict.Source = new Uri("../i18N/en-US/ProxySettingsWindow.en-US.xaml", UriKind.Relative);
                    Resources.MergedDictionaries.Clear();
                    Resources.MergedDictionaries.Add(dict);
                }
                catch { }
            }

            // The title is replaced only when the key exists, so the XAML title remains otherwise.
            if (Resources.Contains("ProxySettingsWindow.Title"))
            {
                Title = (string)Resources["ProxySettingsWindow.Title"];
            }
        }

        /// <summary>
        /// The HWND exists only from this point, so the style and system-menu changes cannot be
        /// made in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int style = GetWindowLong(hwnd, GWL_STYLE);
                style &= ~WS_MINIMIZEBOX;
                style &= ~WS_MAXIMIZEBOX;
                // Clearing both style bits removes the minimize and maximize buttons from the
                // caption.
                SetWindowLong(hwnd, GWL_STYLE, style);

                IntPtr sysMenu = GetSystemMenu(hwnd, false);
                if (sysMenu != IntPtr.Zero)
                {
                    // Removing SC_CLOSE disables the caption close button, so the dialog ends
                    // through its own buttons; DrawMenuBar redraws the frame to show this. Any
                    // interop failure is swallowed, and the window still opens.
                    RemoveMenu(sysMenu, SC_CLOSE, MF_BYCOMMAND);
                    DrawMenuBar(hwnd);
                }
            }
            catch { }
        }

        private void ProxyOption_Changed(object sender, RoutedEventArgs e)
        {
            // This handler can fire while the XAML is still loading, before later named elements
            // are assigned, hence the null checks.
            if (ManualProxyGroup == null) return;

            ManualProxyGroup.IsEnabled = ManualProxyRadio.IsChecked == true;

            if (AuthGroupBox != null)
            {
                bool isNoProxy = NoProxyRadio.IsChecked == true;
                // Credentials are hidden only for No proxy; they stay visible for both auto-detect
                // and manual.
                AuthGroupBox.Visibility = isNoProxy ? Visibility.Collapsed : Visibility.Visible;
            }

            if (AutoDetectRadio != null && AutoDetectRadio.IsChecked == true)
            {
                // Detection runs again each time auto-detect is selected, so the cached host and
                // port reflect the current system state.
                UpdateAutoDetectedProxyLabel();
            }
            else if (AutoDetectedProxyLabel != null)
            {
                AutoDetectedProxyLabel.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateAutoDetectedProxyLabel()
        {
            if (AutoDetectedProxyLabel == null) return;

            try
            {
                // A registry result takes priority; the system web proxy is asked only when the
                // registry yields nothing.
                var modern = TryDetectModernWindowsProxy();
                if (modern != null)
                {
                    _detectedProxyHost = modern.Item1;
                    _detectedProxyPort = modern.Item2;
                    AutoDetectedProxyLabel.Text = string.Format(
                        (string)Resources["ProxySettingsWindow.AutoDetect.CurrentlyUsing"],
                        modern.Item1, modern.Item2);
                    AutoDetectedProxyLabel.Visibility = Visibility.Visible;
                    return;
                }

                var webProxy = WebRequest.GetSystemWebProxy();
                var uri = new Uri(ApiUris.GetUpdateServerUri());
                
                // The proxy is resolved for the update server URI specifically, so bypass rules
                // apply to that host.
                if (!webProxy.IsBypassed(uri))
                {
                    var proxyUri = webProxy.GetProxy(uri);
                    // A returned host equal to the destination host means a direct connection,
                    // which counts as no proxy.
                    if (proxyUri != null && proxyUri.Host != uri.Host)
                    {
                        _detectedProxyHost = proxyUri.Host;
                        _detectedProxyPort = proxyUri.Port;
                        AutoDetectedProxyLabel.Text = string.Format(
                            (string)Resources["ProxySettingsWindow.AutoDetect.CurrentlyUsing"],
                            proxyUri.Host, proxyUri.Port);
                        AutoDetectedProxyLabel.Visibility = Visibility.Visible;
                        return;
                    }
                }

                // Nothing found: the label still shows, but with the no-proxy text, and the cache
                // is reset to the empty default.
                _detectedProxyHost = string.Empty;
                _detectedProxyPort = 8080;
                AutoDetectedProxyLabel.Text = (string)Resources["ProxySettingsWindow.AutoDetect.NoProxyDetected"];
                AutoDetectedProxyLabel.Visibility = Visibility.Visible;
            }
            catch
            {
                // Any failure, such as a bad update URI or a missing resource string, resets the
                // cache and hides the label instead of showing partial text.
                _detectedProxyHost = string.Empty;
                _detectedProxyPort = 8080;
                AutoDetectedProxyLabel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reads the proxy configuration directly from the registry: first the manual
        /// ProxyEnable/ProxyServer values, then the WinHttpSettings blob.
        /// </summary>
        private Tuple<string, int> TryDetectModernWindowsProxy()
        {
            // A single try covers both methods, so an exception in the first one also skips the
            // second.
            try
            {
                // Method 1: Classic registry ProxyEnable + ProxyServer (covers manual configuration)
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (key != null)
                    {
                        var enable = key.GetValue("ProxyEnable");
                        // The unboxing cast assumes a DWORD value; any other stored type throws,
                        // and the outer catch makes the method return null.
                        if (enable != null && (int)enable == 1)
                        {
                            var server = key.GetValue("ProxyServer") as string;
                            if (!string.IsNullOrEmpty(server))
                            {
                                // Only the first colon splits the http entry, so "host:3128" gives
                                // port 3128 and a missing or non-numeric port falls back to 8080. A
                                // per-protocol list without an http or https entry gives no host.
                                var parts = ProxyHelper.GetHttpProxyEntry(server).Split(':');
                                if (parts[0].Length > 0)
                                {
                                    string host = parts[0].Trim();
                                    int port = (parts.Length > 1 && int.TryParse(parts[1], out int p)) ? p : 8080;
                                    ProxyHelper.Logger?.Verbose($"Detected manual proxy from ProxyServer registry: {host}:{port}");
                                    return Tuple.Create(host, port);
                                }
                            }
                        }
                    }
                }

                // Method 2: WinHttpSettings blob
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections"))
                {
                    // Without the Connections key there is nothing more to check, so null sends
                    // the caller on to the system web proxy.
                    if (key == null) return null;
                    var bytes = key.GetValue("WinHttpSettings") as byte[];
                    // Fewer than 16 bytes cannot hold the flags at offset 8 and the length at
                    // offset 12, so such blobs are ignored.
                    if (bytes == null || bytes.Length < 16) return null;

                    // Flags at offset 8 (4-byte little-endian)
                    int flags = BitConverter.ToInt32(bytes, 8);
                    if ((flags & 0x00000002) == 0x00000002) // proxy flag
                    {
                        // Proxy string length at offset 12 (4-byte LE), string starts at offset 16
                        int proxyLen = BitConverter.ToInt32(bytes, 12);
                        // The length must be positive and fit inside the blob; for example,
                        // proxyLen 14 needs at least 30 bytes.
                        if (proxyLen > 0 && bytes.Length >= 16 + proxyLen)
                        {
                            // The string is decoded as ASCII and trailing NULs are then trimmed;
                            // unlike method 1, the host here is not whitespace-trimmed.
                            string proxyString = Encoding.ASCII.GetString(bytes, 16, proxyLen);
                            proxyString = proxyString.TrimEnd('\0');
                            if (!string.IsNullOrEmpty(proxyString))
                            {
                                // Only the first colon splits the http entry, so "host:8080" gives
                                // port 8080, and a non-numeric second part falls back to 8080.
                                var parts = ProxyHelper.GetHttpProxyEntry(proxyString).Split(':');
                                if (parts[0].Length > 0)
                                {
                                    string host = parts[0];
                                    int port = (parts.Length > 1 && int.TryParse(parts[1], out int p)) ? p : 8080;
                                    ProxyHelper.Logger?.Verbose($"Detected modern proxy from WinHttpSettings: {host}:{port}");
                                    return Tuple.Create(host, port);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only at Verbose level, and the method still returns null.
                ProxyHelper.Logger?.Verbose($"TryDetectModernWindowsProxy exception: {ex.Message}");
            }
            return null;
        }

        private void AuthCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (AuthGroup == null) return;
            bool isChecked = RequiresAuthCheckBox.IsChecked == true;
            // The group is disabled rather than hidden, so the fields stay in place while
            // unchecked.
            AuthGroup.IsEnabled = isChecked;
            if (InstallationMessageTextBlock != null && _showInstallationMessage)
            {
                InstallationMessageTextBlock.Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;
            }
            // Unchecking wipes the typed credentials, so checking the box again does not bring
            // them back.
            if (!isChecked)
            {
                UsernameTextBox.Text = string.Empty;
                PasswordBox.Password = string.Empty;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the manual option is validated, because No proxy and auto-detect take no
            // user-typed address.
            if (ManualProxyRadio.IsChecked == true)
            {
                if (string.IsNullOrWhiteSpace(ProxyIpTextBox.Text))
                {
                    MessageBox.Show((string)Resources["ProxySettingsWindow.Validation.ProxyIp"], 
                        (string)Resources["ProxySettingsWindow.Validation.Title"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    ProxyIpTextBox.Focus();
                    return;
                }

                // The port must parse and lie in 1..65535; for example, "70000", "0" and "abc" are
                // each rejected and focus moves back to the port box.
                if (string.IsNullOrWhiteSpace(PortTextBox.Text) || !int.TryParse(PortTextBox.Text, out int port) || port <= 0 || port > 65535)
                {
                    MessageBox.Show((string)Resources["ProxySettingsWindow.Validation.Port"], 
                        (string)Resources["ProxySettingsWindow.Validation.Title"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    PortTextBox.Focus();
                    return;
                }
            }

            try
            {
                SaveProxySettings();
            }
            catch (Exception ex)
            {
                // On a save failure the dialog stays open with its values intact, so the user can
                // retry or cancel.
                MessageBox.Show(string.Format((string)Resources["ProxySettingsWindow.SaveError"], ex.Message), 
                    (string)Resources["ProxySettingsWindow.SaveErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
                ProxyHelper.Logger.Error(ex, "Failed to save proxy settings from dialog.");
                return;
            }

            // Reached only after a successful save, so a true result means the settings were
            // persisted.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void LoadSavedSettings()
        {
            try
            {
                var settings = ProxyHelper.GetSavedProxySettings();
                // Any other ProxyType value leaves the radio selection as the XAML sets it.
                switch (settings.ProxyType)
                {
                    case ProxyType.None:
                        NoProxyRadio.IsChecked = true;
                        break;
                    case ProxyType.AutoDetect:
                        AutoDetectRadio.IsChecked = true;
                        break;
                    case ProxyType.Manual:
                        ManualProxyRadio.IsChecked = true;
                        break;
                }

                // The address and port are loaded whatever the type, so switching to Manual shows
                // the saved values.
                ProxyIpTextBox.Text = settings.ProxyAddress;
                PortTextBox.Text = settings.Port.ToString();

                // Either a username or a password is enough to check the box; checking it fires
                // AuthCheckBox_Changed, which enables the group.
                bool hasAuth = !string.IsNullOrWhiteSpace(settings.Username) || !string.IsNullOrWhiteSpace(settings.Password);
                RequiresAuthCheckBox.IsChecked = hasAuth;
                UsernameTextBox.Text = settings.Username;
                PasswordBox.Password = settings.Password;
            }
            catch (Exception ex)
            {
                // Loading failures only log a warning, leaving the controls at their XAML
                // defaults.
                ProxyHelper.Logger.Warning(ex, "Could not load saved proxy settings.");
            }
        }

        public ProxySettings GetProxySettings()
        {
            // Fields not set below, such as address and port for No proxy, keep the defaults of
            // ProxySettings.
            var settings = new ProxySettings();

            if (NoProxyRadio.IsChecked == true)
            {
                settings.ProxyType = ProxyType.None;
                settings.DetectionMethod = ProxyDetectionMethod.UserConfigured;
            }
            else if (AutoDetectRadio.IsChecked == true)
            {
                settings.ProxyType = ProxyType.AutoDetect;
                // Auto-detect saves the last detected host and port, not a rule to detect again,
                // so the stored value is a snapshot.
                settings.ProxyAddress = _detectedProxyHost;
                settings.Port = _detectedProxyPort;
                settings.DetectionMethod = ProxyDetectionMethod.UserConfigured;
            }
            else if (ManualProxyRadio.IsChecked == true)
            {
                settings.ProxyType = ProxyType.Manual;
                settings.ProxyAddress = ProxyIpTextBox.Text?.Trim() ?? string.Empty;
                // A port that fails to parse keeps the default; OkButton_Click has already
                // rejected such input before saving.
                if (int.TryParse(PortTextBox.Text, out int port))
                {
                    settings.Port = port;
                }
                settings.DetectionMethod = ProxyDetectionMethod.UserConfigured;
            }

            // Credentials are included only while the box is checked; the username is trimmed but
            // the password is kept exactly as typed.
            if (RequiresAuthCheckBox.IsChecked == true)
            {
                settings.Username = UsernameTextBox.Text?.Trim() ?? string.Empty;
                settings.Password = PasswordBox.Password ?? string.Empty;
            }

            return settings;
        }

        private void SaveProxySettings()
        {
            // Builds the settings from the current controls, so it must run before the window
            // closes.
            ProxyHelper.SaveProxySettings(GetProxySettings());
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e) => ClearProxySettings();

        private void ClearProxySettings()
        {
            // Stored settings are cleared first, then the UI is reset; the dialog stays open, and
            // nothing is saved until OK is pressed.
            ProxyHelper.ClearProxySettings();
            // Checking No proxy fires ProxyOption_Changed, which hides the credentials and the
            // detection label.
            NoProxyRadio.IsChecked = true;
            ProxyIpTextBox.Text = string.Empty;
            PortTextBox.Text = "8080";
            // Unchecking fires AuthCheckBox_Changed, which already empties the credentials; the
            // explicit resets below also cover the case where the box was already unchecked and no
            // event fires.
            RequiresAuthCheckBox.IsChecked = false;
            UsernameTextBox.Text = string.Empty;
            PasswordBox.Password = string.Empty;
        }

        /// <summary>
        /// Pre-fills proxy credentials (from a 407 response) and optionally shows the integrated auth message.
        /// </summary>
        public void LoadProxyForCredentialEntry(string proxyAddress, int port, string username = null, string password = null)
        {
            // Checking this fires ProxyOption_Changed, which runs detection first; the label text
            // and the detected host and port set below then overwrite what detection wrote, so
            // OK saves the proxy that asked for credentials.
            AutoDetectRadio.IsChecked = true;
            
            // The message appears only if the window was constructed with showInstallationMessage
            // true.
            if (InstallationMessageTextBlock != null && _showInstallationMessage)
            {
                InstallationMessageTextBlock.Visibility = Visibility.Visible;
            }

            // With an empty address the detection result from the radio change is kept, and only
            // the credential fields below are filled.
            if (AutoDetectedProxyLabel != null && !string.IsNullOrEmpty(proxyAddress))
            {
                _detectedProxyHost = proxyAddress;
                _detectedProxyPort = port;
                AutoDetectedProxyLabel.Text = string.Format(
                    (string)Resources["ProxySettingsWindow.AutoDetect.CurrentlyUsing"],
                    proxyAddress, port);
                AutoDetectedProxyLabel.Visibility = Visibility.Visible;
            }

            // The manual fields get the same proxy as well, so switching to Manual keeps the
            // address and port.
            ProxyIpTextBox.Text = proxyAddress ?? string.Empty;
            PortTextBox.Text = port.ToString();
            // Checking the box enables the auth group, which must happen before focus can move
            // into the username field.
            RequiresAuthCheckBox.IsChecked = true;
            UsernameTextBox.Text = username ?? string.Empty;
            PasswordBox.Password = password ?? string.Empty;
            
            UsernameTextBox.Focus();
        }
    }
}
