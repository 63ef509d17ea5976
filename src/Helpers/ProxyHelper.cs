/*
 * Connects stored proxy settings, the Windows registry proxy, HTTP clients and WPF dialogs so that
 * callers can get a network-ready client or walk the user through fixing a failed connection.
 * Settings come from ProxyCredentialManager. GetSavedProxySettings refreshes an AutoDetect entry
 * by running AutoProxyDetector and saving the result, and GetSavedWebProxy,
 * ApplySavedProxyToWebRequest, CreateHttpClientWithSavedProxy and the prefilled dialog all read
 * through it. The parameterless client builder, the connection flow and the summary read storage
 * directly instead. Every dialog needs an STA thread; from any other thread, the dialog runs on a
 * new STA thread and the caller blocks until it closes. TestUrlAndConfigureProxyEnhancedAsync
 * tests a direct connection, then the stored proxy, then loops over the No Connection window,
 * offering Retry or proxy configuration.
 */
using Newtonsoft.Json;
using ProxyFramework.Detection;
using ProxyFramework.Models;
using ProxyFramework.Storage;
using ProxyFramework.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;

namespace ProxyFramework.Helpers
{
    public static class ProxyHelper
    {
        // Logger instance for external assemblies - falls back to Serilog.Core.Logger.None
        public static ILogger Logger { get; set; } = Serilog.Core.Logger.None;
        
        // Helper method to get culture candidates
        public static List<string> GetCultureCandidates(CultureInfo uiCulture)
        {
            // Candidates come out most specific first and end with en-US. For de-AT the list is
            // de-AT, de, en-US, and for the neutral culture fr it is fr-FR, fr, en-US. Duplicates
            // are kept, so en-US gives en-US, en, en-US. A null culture throws at the first
            // property read.
            var candidates = new List<string>();
            
            // Add full culture name if available
            if (!string.IsNullOrWhiteSpace(uiCulture.Name) && uiCulture.Name.Contains("-"))
            {
                // A name with a hyphen already carries a region, so the region-inference switch
                // below is skipped.
                candidates.Add(uiCulture.Name);
            }
            else if (!string.IsNullOrWhiteSpace(uiCulture.TwoLetterISOLanguageName))
            {
                // For language-only cultures, try to infer a common country variant
                var langCode = uiCulture.TwoLetterISOLanguageName;
                string inferredCulture = null;
                
                // Only eight language codes get an inferred region. Any other neutral culture,
                // such as nl, adds nothing here and goes straight to its two-letter code.
                switch (langCode)
                {
                    case "fr":
                        inferredCulture = "fr-FR";
                        break;
                    case "de":
                        inferredCulture = "de-DE";
                        break;
                    case "es":
                        inferredCulture = "es-ES";
                        break;
                    case "it":
                        inferredCulture = "it-IT";
                        break;
                    case "pt":
                        inferredCulture = "pt-PT";
                        break;
                    case "ja":
                        inferredCulture = "ja-JP";
                        break;
                    case "ko":
                        inferredCulture = "ko-KR";
                        break;
                    case "zh":
                        inferredCulture = "zh-CN";
                        break;
                    default:
                        // No specific mapping available
                        break;
                }
                
                if (!string.IsNullOrWhiteSpace(inferredCulture))
                {
                    candidates.Add(inferredCulture);
                }
            }
            
            // Add short culture code if available
            if (!string.IsNullOrWhiteSpace(uiCulture.TwoLetterISOLanguageName))
            {
                // The two-letter code is added even after a full name, so es-MX yields es-MX and
                // then es, and both regional and neutral lookups get tried.
                candidates.Add(uiCulture.TwoLetterISOLanguageName);
            }
            
            // Add default culture as fallback (always last)
            candidates.Add("en-US");
            
            return candidates;
        }
        #region Resource Management

        /// <summary>
        /// Filled on the first GetResource call and kept for the life of the process. Because it is
        /// never reloaded, a later change of CurrentUICulture does not change the strings returned.
        /// </summary>
        private static System.Windows.ResourceDictionary _resources;
        private static string GetResource(string key)
        {
            if (_resources == null)
            {
                _resources = new System.Windows.ResourceDictionary();
                var currentCulture = CultureInfo.CurrentUICulture;
                // Tried in order: the full UI culture name, its two-letter code, then en-US. For
                // fr-CA that is i18N/fr-CA, then i18N/fr, then i18N/en-US. Unlike
                // GetCultureCandidates, no region is inferred for a neutral culture.
                var cultures = new[] { currentCulture.Name, currentCulture.TwoLetterISOLanguageName, "en-US" };
                var assemblyName = typeof(ProxyHelper).Assembly.GetName().Name;
                foreach (var culture in cultures)
                {
                    if (string.IsNullOrWhiteSpace(culture)) continue;
                    // The pack URI points into the assembly that holds ProxyHelper, so the XAML
                    // dictionaries have to be compiled into that same assembly under
                    // i18N/<culture>/ProxySettingsWindow.<culture>.xaml.
                    var source = $"pack://application:,,,/{assemblyName};component/i18N/{culture}/ProxySettingsWindow.{culture}.xaml";
                    try
                    {
                        // Setting Source loads the dictionary and throws when the pack resource is
                        // missing, which moves the loop on to the next culture. The first culture
                        // that loads ends the loop.
                        _resources.Source = new Uri(source, UriKind.Absolute);
                        break;
                    }
                    catch { continue; }
                }
            }
            try
            {
                // A stored value that is not a string makes the cast throw, and the key itself is
                // then returned in place of the text.
                return (string)_resources[key];
            }
            catch
            {
                return key;
            }
        }
        #endregion
        #region System Proxy Detection

        /// <summary>
        /// Reduces a ProxyServer value to one "host:port" entry. A per-protocol list such as
        /// "http=a:1;https=b:2" gives its http entry, or else its https entry, and a scheme prefix
        /// such as "http://" is dropped. A list with neither entry gives an empty string.
        /// </summary>
        internal static string GetHttpProxyEntry(string proxyServer)
        {
            // Entries are split on ';' with blanks dropped and each one trimmed. An entry with no
            // '=' takes precedence over per-protocol ones, so "proxy:80;https=b:2" gives proxy:80.
            var entries = proxyServer.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
            var entry = entries.FirstOrDefault(e => !e.Contains("="))
                ?? entries.FirstOrDefault(e => e.StartsWith("http=", StringComparison.OrdinalIgnoreCase))
                ?? entries.FirstOrDefault(e => e.StartsWith("https=", StringComparison.OrdinalIgnoreCase));
            // Also reached for an empty list or one holding only other protocols, such as
            // "ftp=c:21".
            if (entry == null) return string.Empty;
            // For an entry with no '=', IndexOf gives -1, so Substring(0) keeps the whole entry.
            entry = entry.Substring(entry.IndexOf('=') + 1);
            int schemeEnd = entry.IndexOf("://", StringComparison.Ordinal);
            return (schemeEnd >= 0 ? entry.Substring(schemeEnd + 3) : entry).TrimEnd('/');
        }

        /// <summary>
        /// Retrieves the Windows system (manual) proxy address and port from the registry.
        /// </summary>
        public static bool GetWindowsSystemProxy(out string proxyAddress, out int port)
        {
            // The outs are reset first, so every false return leaves a null address and port 0.
            proxyAddress = null;
            port = 0;

            try
            {
                // Only ProxyEnable and ProxyServer are read from the current user's Internet
                // Settings key. Other values there, such as AutoConfigURL, play no part in the
                // result.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (key != null)
                    {
                        var proxyEnable = key.GetValue("ProxyEnable");
                        // ProxyEnable is a DWORD and comes back boxed as int. A value of any other
                        // stored type makes the unboxing throw, and the catch below turns that
                        // into false.
                        if (proxyEnable != null && (int)proxyEnable == 1)
                        {
                            var proxyServer = key.GetValue("ProxyServer");
                            if (proxyServer != null && !string.IsNullOrEmpty(proxyServer.ToString()))
                            {
                                // The http entry is split on ':' and only the first two parts are
                                // used. "proxy.local:3128" gives address "proxy.local" and port 3128.
                                string[] proxyParts = GetHttpProxyEntry(proxyServer.ToString()).Split(':');
                                // A port that is missing or fails to parse still counts as found:
                                // "proxy.local" gives that address with port 8080.
                                if (proxyParts.Length >= 2 && int.TryParse(proxyParts[1], out port))
                                {
                                    proxyAddress = proxyParts[0];
                                    return true;
                                }
                                else
                                {
                                    // An empty entry from GetHttpProxyEntry yields an empty
                                    // address with port 8080 and still returns true, so callers
                                    // check the address as well.
                                    proxyAddress = proxyParts[0];
                                    port = 8080;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry and cast failures are logged and end in false rather than propagating.
                Logger?.Warning(ex, "Failed to read Windows system proxy settings from registry");
            }

            return false;
        }
        #endregion

        #region HttpClient Utilities

        /// <summary>
        /// Converts ProxySettings to a configured HttpClient with proper proxy support.
        /// </summary>
        public static HttpClient CreateHttpClientWithProxy()
        {
            // Reads storage directly, without the AutoDetect refresh that GetSavedProxySettings
            // performs. If storage returns null, the handler builder throws while reading it and
            // falls back to no proxy.
            var proxySettings = ProxyFramework.Storage.ProxyCredentialManager.LoadProxySettings();
            return CreateHttpClientWithProxy(proxySettings);
        }

        /// <summary>
        /// Converts ProxySettings to a configured HttpClient with proper proxy support.
        /// </summary>
        public static HttpClient CreateHttpClientWithProxy(ProxySettings proxySettings)
        {
            var handler = CreateHttpClientHandlerWithProxy(proxySettings);
            // The client is built with the handler it will dispose, so disposing the client also
            // disposes the handler.
            return new HttpClient(handler);
        }

        /// <summary>
        /// Creates an HttpClientHandler (not a full client) with proper proxy support from ProxySettings.
        /// </summary>
        public static HttpClientHandler CreateHttpClientHandlerWithProxy(ProxySettings proxySettings)
        {
            // Created before the try, so a handler is returned even when applying the settings
            // fails.
            var handler = new HttpClientHandler();

            try
            {
                IWebProxy webProxy;

                // AutoDetect ignores any saved address and uses the operating system's proxy
                // resolution. A saved username, when present, is attached as credentials for that
                // proxy.
                if (proxySettings.ProxyType == ProxyType.AutoDetect)
                {
                    webProxy = WebRequest.GetSystemWebProxy();

                    // The bypass flag is set only when the system proxy object is a WebProxy; any
                    // other IWebProxy is used as returned.
                    if (webProxy is WebProxy wp)
                    {
                        wp.BypassProxyOnLocal = true;
                    }

                    if (!string.IsNullOrEmpty(proxySettings.Username))
                    {
                        webProxy.Credentials = new NetworkCredential(proxySettings.Username, proxySettings.Password);
                    }

                    Logger?.Information("AutoDetect mode: HttpClientHandler using system proxy (bypass-list enabled)");
                }
                else
                {
                    // Other types are turned into a proxy by ProxySettings.CreateWebProxy, and a
                    // null result leads to a direct connection below.
                    webProxy = proxySettings.CreateWebProxy();
                }

                if (webProxy != null)
                {
                    handler.Proxy = webProxy;
                    handler.UseProxy = true;
                }
                else
                {
                    // With UseProxy false the handler does not fall back to the default system
                    // proxy, so the connection is direct.
                    handler.UseProxy = false;
                }

                // The callback is added to the static ServicePointManager rather than to this
                // handler. It accepts a certificate only when there are no policy errors;
                // otherwise it logs the errors and rejects the certificate.
                ServicePointManager.ServerCertificateValidationCallback +=
                    (sender, cert, chain, sslPolicyErrors) =>
                    {
                        if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                            return true;

                        Logger.Warning("SSL Certificate validation warning: {SslPolicyErrors}", sslPolicyErrors);
                        return false;
                    };
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to apply proxy settings to HttpClientHandler.");
                // Any failure, including a null proxySettings, leaves the handler with proxy use
                // turned off.
                handler.UseProxy = false;
            }

            return handler;
        }
        #endregion

        #region Proxy Settings Management

        /// <summary>
        /// Checks if proxy settings are stored.
        /// </summary>
        public static bool HasSavedProxySettings()
        {
            return ProxyFramework.Storage.ProxyCredentialManager.HasSavedProxySettings();
        }

        /// <summary>
        /// Saves proxy settings using ProxyCredentialManager.
        /// </summary>
        public static void SaveProxySettings(ProxySettings settings)
        {
            // Every save call in this class passes true as the second argument.
            ProxyFramework.Storage.ProxyCredentialManager.SaveProxySettings(settings, true);
        }

        /// <summary>
        /// Gets saved proxy settings as ProxySettings object.
        /// If ProxyType is AutoDetect, re-runs detection so the returned settings are always fresh.
        /// </summary>
        public static ProxySettings GetSavedProxySettings()
        {
            try
            {
                // For AutoDetect this read can also write storage, and every call runs detection
                // again.
                var proxySettings = ProxyFramework.Storage.ProxyCredentialManager.LoadProxySettings();

                if (proxySettings == null)
                {
                    // Missing settings become a default ProxySettings. The catch below also
                    // returns a new object, so this method never returns null.
                    proxySettings = new ProxySettings();
                }

                if (proxySettings.ProxyType == ProxyType.AutoDetect)
                {
                    Logger?.Information("ProxyType is AutoDetect, re-running detection...");

                    // A detected type of None means nothing was found on this network.
                    var freshSettings = AutoProxyDetector.DetectProxySettings();

                    if (freshSettings.ProxyType != ProxyType.None)
                    {
                        // The result keeps the AutoDetect type so that later calls detect again.
                        // The user's saved username and password are copied over whatever
                        // detection returned.
                        freshSettings.ProxyType = ProxyType.AutoDetect;
                        freshSettings.Username = proxySettings.Username;
                        freshSettings.Password = proxySettings.Password;
                        // The fresh address is persisted so that code reading raw storage, such as
                        // TestUrlAndConfigureProxyEnhancedAsync, sees it too.
                        ProxyFramework.Storage.ProxyCredentialManager.SaveProxySettings(freshSettings, true);
                        Logger?.Information("Auto-detected proxy updated: " + freshSettings.GetDisplaySummary());
                        return freshSettings;
                    }
                    else
                    {
                        // No proxy detected on this network — clear any stale saved address
                        // so ApplyProxy does not fall back to a non-existent server.
                        if (!string.IsNullOrEmpty(proxySettings.ProxyAddress))
                        {
                            Logger?.Information($"AutoDetect: no proxy detected — clearing stale address {proxySettings.ProxyAddress}:{proxySettings.Port}. Direct connection will be used.");
                            proxySettings.ProxyAddress = string.Empty;
                            proxySettings.Port = 0;
                            // Saved only when there was an address to clear, so repeated calls on
                            // a proxy-free network do not write storage each time.
                            ProxyFramework.Storage.ProxyCredentialManager.SaveProxySettings(proxySettings, true);
                        }
                        else
                        {
                            Logger?.Information("AutoDetect: no proxy detected. Direct connection will be used.");
                        }
                        return proxySettings;
                    }
                }

                return proxySettings;
            }
            catch (Exception ex)
            {
                // Failures in loading, detection or saving all end here with default settings
                // instead of an exception.
                Logger.Warning(ex, "Failed to load saved proxy settings.");
                return new ProxySettings();
            }
        }

        /// <summary>
        /// Gets the saved proxy as an IWebProxy for use with WebRequest and HttpClient.
        /// Handles AutoDetect mode automatically.
        /// Returns null if DirectConnection or no proxy configured.
        /// </summary>
        public static IWebProxy GetSavedWebProxy()
        {
            try
            {
                var proxySettings = GetSavedProxySettings();

                // For AutoDetect the refreshed address is not used; the system proxy is returned
                // instead. Unlike CreateHttpClientHandlerWithProxy, no bypass-on-local flag is
                // set.
                if (proxySettings.ProxyType == ProxyType.AutoDetect)
                {
                    var systemProxy = WebRequest.GetSystemWebProxy();

                    if (!string.IsNullOrEmpty(proxySettings.Username))
                    {
                        systemProxy.Credentials = new NetworkCredential(proxySettings.Username, proxySettings.Password);
                    }

                    Logger?.Information("AutoDetect mode: returning system proxy (PAC+bypass-list support enabled)");
                    return systemProxy;
                }

                // Any other type goes through ProxySettings.CreateWebProxy, whose null result the
                // callers here treat as a direct connection.
                return proxySettings.CreateWebProxy();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to create IWebProxy from saved settings.");
                // Errors give null, which is the same value callers see for a direct connection.
                return null;
            }
        }

        /// <summary>
        /// Applies the saved proxy settings to a WebRequest.
        /// </summary>
        public static void ApplySavedProxyToWebRequest(WebRequest request)
        {
            if (request == null) return;
            try
            {
                // GetSavedProxySettings runs here and again inside GetSavedWebProxy, so for
                // AutoDetect, detection and any save happen twice per call.
                var settings = GetSavedProxySettings();

                if (settings.ProxyType == ProxyType.None)
                {
                    // A null Proxy on a WebRequest means no proxy at all, not the system default.
                    request.Proxy = null;
                    return;
                }

                var proxy = GetSavedWebProxy();
                // When no proxy object comes back, the request keeps whatever proxy it already
                // had.
                if (proxy != null)
                    request.Proxy = proxy;
            }
            catch (Exception ex)
            {
                // Failures are logged and leave the request's proxy untouched.
                Logger.Warning(ex, "Failed to apply saved proxy to WebRequest.");
            }
        }

        /// <summary>
        /// Applies the saved proxy settings to an HttpWebRequest.
        /// </summary>
        public static void ApplySavedProxyToHttpWebRequest(HttpWebRequest request)
        {
            // HttpWebRequest derives from WebRequest, so the same rules apply.
            ApplySavedProxyToWebRequest(request);
        }

        /// <summary>
        /// Creates a fully configured HttpClient using the currently saved proxy settings.
        /// This is the simplest way to get a network-ready HttpClient.
        /// </summary>
        public static HttpClient CreateHttpClientWithSavedProxy()
        {
            // Unlike the parameterless CreateHttpClientWithProxy, this goes through
            // GetSavedProxySettings and so refreshes an AutoDetect entry first.
            return CreateHttpClientWithProxy(GetSavedProxySettings());
        }

        /// <summary>
        /// Tests connectivity to a URL using current proxy settings.
        /// Does NOT show any dialogs.
        /// </summary>
        public static Task<bool> TestConnectivityAsync(string testUrl = "https://www.google.com", int timeoutSeconds = 30)
        {
            // Runs on the thread pool and blocks that thread on the request with .Result. Any
            // exception, including a timeout or a malformed URL, and any non-success status give
            // false.
            return Task.Run(() =>
            {
                try
                {
                    // Uses the raw stored settings, without the AutoDetect refresh.
                    using (var client = CreateHttpClientWithProxy())
                    {
                        client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                        var response = client.GetAsync(testUrl).Result;
                        return response.IsSuccessStatusCode;
                    }
                }
                catch
                {
                    return false;
                }
            });
        }
        #endregion

        #region UI Dialog Methods

        /// <summary>
        /// Shows the proxy settings dialog without testing or dialog chains.
        /// </summary>
        public static bool ShowProxySettingsDialog()
        {
            return ShowProxySettingsDialog(null);
        }

        /// <summary>
        /// Shows the proxy settings dialog with optional owner window and installation message.
        /// </summary>
        public static bool ShowProxySettingsDialog(Window parentWindow, bool showInstallationMessage = false)
        {
            try
            {
                if (parentWindow == null)
                {
                    parentWindow = WindowTracker.GetActiveWindow();
                }

                // Returns WindowTracker's result unchanged; an exception while showing the window
                // becomes false.
                return WindowTracker.ShowProxySettingsWindow(parentWindow, showInstallationMessage);
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error showing proxy settings dialog");
                return false;
            }
        }

        /// <summary>
        /// Shows the proxy settings dialog pre-populated with saved or Windows system proxy settings.
        /// Manual: shows all saved fields (address, port, username, password).
        /// AutoDetect: shows auto-detected address and port.
        /// No saved proxy: falls back to Windows registry proxy (address and port only).
        /// </summary>
        public static bool ShowProxySettingsDialogWithSystemProxy(Window parentWindow, bool showInstallationMessage = false)
        {
            try
            {
                string proxyAddress = null;
                int port = 8080;
                string username = null;
                string password = null;

                var savedSettings = GetSavedProxySettings();
                // Saved settings take precedence only for Manual or AutoDetect with an address.
                // Since GetSavedProxySettings refreshes AutoDetect, the address shown is the one
                // just detected, or none when detection found nothing.
                if (savedSettings != null &&
                    (savedSettings.ProxyType == ProxyType.Manual || savedSettings.ProxyType == ProxyType.AutoDetect) &&
                    !string.IsNullOrEmpty(savedSettings.ProxyAddress))
                {
                    proxyAddress = savedSettings.ProxyAddress;
                    port = savedSettings.Port;
                    username = savedSettings.Username;
                    password = savedSettings.Password;
                    Logger?.Information($"Using saved proxy settings: {proxyAddress}:{port}");
                }
                else if (GetWindowsSystemProxy(out string regProxyAddress, out int regPort) && !string.IsNullOrEmpty(regProxyAddress))
                {
                    proxyAddress = regProxyAddress;
                    port = regPort;
                    Logger?.Information($"Windows system proxy detected: {proxyAddress}:{port}");
                }

                if (string.IsNullOrEmpty(proxyAddress))
                {
                    Logger?.Information("No saved or Windows system proxy found. Showing regular proxy settings dialog.");
                    // With nothing to prefill, the ordinary dialog is shown through WindowTracker.
                    return ShowProxySettingsDialog(parentWindow, showInstallationMessage);
                }

                return ShowProxyDialogWithPrefilledProxy(parentWindow, proxyAddress, port, username, password, showInstallationMessage);
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error showing proxy settings dialog with system proxy");
                return false;
            }
        }

        /// <summary>
        /// Shows proxy dialog pre-loaded with given proxy address, port and optionally stored credentials.
        /// </summary>
        private static bool ShowProxyDialogWithPrefilledProxy(Window parentWindow, string proxyAddress, int port, string username = null, string password = null, bool showInstallationMessage = false)
        {
            // The window is created here on the calling thread, so this has to run on an STA
            // thread; unlike ShowProxySettingsDialogSafely, it does not switch threads.
            var proxySettingsWindow = new ProxySettingsWindow(showInstallationMessage);
            if (parentWindow != null)
            {
                proxySettingsWindow.Owner = parentWindow;
                // With an owner the dialog centres on it; without one it centres on the screen.
                proxySettingsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                proxySettingsWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // The fields are filled before ShowDialog, so the user sees them when the window
            // opens.
            proxySettingsWindow.LoadProxyForCredentialEntry(proxyAddress, port, username, password);

            var result = proxySettingsWindow.ShowDialog();
            // ShowDialog returns bool?, and only an explicit true counts; false or null both give
            // false.
            return result == true;
        }

        /// <summary>
        /// Shows the proxy settings dialog safely, marshaling to STA thread if needed.
        /// </summary>
        public static bool ShowProxySettingsDialogSafely(Window parentWindow)
        {
            // WPF windows need an STA thread. A caller already on one gets the dialog shown
            // directly.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return ShowProxySettingsDialog(parentWindow, false);
            }

            bool dialogResult = false;

            // Otherwise a dedicated STA thread shows the dialog while the caller blocks on Join
            // until it closes. The closure writes dialogResult, which is read only after Join
            // returns.
            var thread = new Thread(() =>
            {
                try
                {
                    dialogResult = ShowProxySettingsDialog(parentWindow, false);
                }
                catch (Exception ex)
                {
                    Logger?.Error(ex, "Error showing proxy settings dialog on STA thread");
                    dialogResult = false;
                }
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            return dialogResult;
        }
        #endregion

        #region Internet Connection Flow Orchestration

        /// <summary>
        /// Passes nulls and false, so the owner comes from WindowTracker and no log or zip path is
        /// given.
        /// </summary>
        public static NoConnectionWindowResult ShowNoConnectionWindowDetailed()
        {
            return ShowNoConnectionWindowDetailed(null, null, null, false);
        }

        public static NoConnectionWindowResult ShowNoConnectionWindowDetailed(string logFilePath)
        {
            return ShowNoConnectionWindowDetailed(null, logFilePath, null, false);
        }

        public static NoConnectionWindowResult ShowNoConnectionWindowDetailed(Window parentWindow, string logFilePath)
        {
            return ShowNoConnectionWindowDetailed(parentWindow, logFilePath, null, false);
        }

        /// <summary>
        /// Shows the No Connection window, and if the user picks ConfigureProxy, shows the proxy
        /// dialog as well, folding both outcomes into one NoConnectionWindowResult.
        /// </summary>
        public static NoConnectionWindowResult ShowNoConnectionWindowDetailed(Window parentWindow, string logFilePath, string zipFilePath, bool remoteSupportCurrentlyDisabled = false)
        {
            var dialogTuple = ShowNoConnectionDialog(parentWindow, logFilePath, zipFilePath, remoteSupportCurrentlyDisabled);

            var result = new NoConnectionWindowResult
            {
                UserChoice = dialogTuple.Item1,
                DontShowAgain = dialogTuple.Item2,
                RemoteSupportDisabled = dialogTuple.Item3,
                ProxyDialogShown = false,
                ProxyConfigurationChanged = false,
                NewProxySettings = null
            };

            try
            {
                // Retry and Cancel are only reported back; this method never tests a connection
                // itself.
                if (result.UserChoice == NoConnectionDialogResult.ConfigureProxy)
                {
                    result.ProxyDialogShown = true;
                    Logger?.Information("NoConnectionWindowDetailed: user chose ConfigureProxy - opening proxy settings dialog");

                    // The safe variant is used because the caller need not be on an STA thread.
                    bool changed = ShowProxySettingsDialogSafely(parentWindow);
                    result.ProxyConfigurationChanged = changed;

                    if (changed)
                    {
                        try
                        {
                            // Reads raw storage, so the returned settings are exactly what the
                            // dialog saved, without an AutoDetect refresh.
                            var reloaded = ProxyCredentialManager.LoadProxySettings();
                            result.NewProxySettings = reloaded;
                            Logger?.Information("Proxy settings updated via NoConnectionWindow: {Summary}", reloaded?.GetDisplaySummary());
                        }
                        catch (Exception exLoad)
                        {
                            // A reload failure leaves NewProxySettings null while
                            // ProxyConfigurationChanged stays true.
                            Logger?.Warning(exLoad, "Failed to reload proxy settings after configuring proxy via NoConnectionWindow");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in the proxy step are logged, and the result still carries the No
                // Connection window's choice.
                Logger?.Warning(ex, "Error handling ConfigureProxy flow in ShowNoConnectionWindowDetailed");
            }

            return result;
        }

        public static Tuple<NoConnectionDialogResult, bool> ShowNoConnectionWindow()
        {
            var detailed = ShowNoConnectionWindowDetailed();
            // Only the choice and the don't-show-again flag are kept. A ConfigureProxy choice
            // still opens the proxy dialog inside the detailed call.
            return Tuple.Create(detailed.UserChoice, detailed.DontShowAgain);
        }

        public static Tuple<NoConnectionDialogResult, bool> ShowNoConnectionWindow(Window parentWindow)
        {
            var detailed = ShowNoConnectionWindowDetailed(parentWindow, null, null, false);
            return Tuple.Create(detailed.UserChoice, detailed.DontShowAgain);
        }

        /// <summary>
        /// Clears stored proxy settings permanently. Use when the user needs to reconfigure
        /// proxy from scratch or reset to direct connection.
        /// </summary>
        public static void ClearProxySettings()
        {
            try
            {
                ProxyFramework.Storage.ProxyCredentialManager.ClearProxySettings();
                Logger?.Information("Stored proxy settings cleared via ProxyHelper.");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Failed to clear stored proxy settings via ProxyHelper.");
                // Unlike most helpers here, a failure is logged and then rethrown, so callers must
                // handle it.
                throw;
            }
        }
        public static Task<ProxyConfigurationResult> TestUrlAndConfigureProxyEnhancedAsync(string testUrl, bool useHttpClient = true)
        {
            return TestUrlAndConfigureProxyEnhancedAsync(testUrl, useHttpClient, null);
        }

        public static Task<ProxyConfigurationResult> TestUrlAndConfigureProxyEnhancedAsync(string testUrl, bool useHttpClient = true, Window parentWindow = null)
        {
            // The whole flow runs on a thread-pool thread. The dialog helpers move each window
            // onto an STA thread, and each connection test is waited on by blocking on .Result.
            return Task.Run(() =>
            {
                var result = new ProxyConfigurationResult
                {
                    TestUrl = testUrl,
                    NoConnectionDialogShown = false,
                    ProxyDialogShown = false,
                    ProxyConfigurationChanged = false,
                    UserCancelledProcess = false
                };

                Logger.Information("Starting enhanced proxy configuration for URL: {TestUrl} using {Method}",
                              testUrl, useHttpClient ? "HttpClient" : "HttpWebRequest");

                // The first test always runs without a proxy. Success ends the flow with no
                // dialogs and ProxyRequired left unset.
                result.InitialConnectionSuccess = TestConnectionAsync(testUrl, false, null, useHttpClient).Result;

                if (result.InitialConnectionSuccess)
                {
                    result.FinalConnectionSuccess = true;
                    Logger?.Information("Initial direct connection to {TestUrl} succeeded.", testUrl);
                    return result;
                }

                // Reads raw storage rather than GetSavedProxySettings, so an AutoDetect entry is
                // tested with whatever address was last saved.
                var existingSettings = ProxyCredentialManager.LoadProxySettings();
                // A stored proxy is tried only when its type is not None and it has an address.
                bool existingProxyAvailable = existingSettings != null &&
                                         existingSettings.ProxyType != ProxyType.None &&
                                         !string.IsNullOrEmpty(existingSettings.ProxyAddress);

                if (existingProxyAvailable)
                {
                    // The stored proxy is built through ProxySettings.CreateWebProxy, even for
                    // AutoDetect, not through the system proxy path.
                    result.ExistingProxyConnectionSuccess = TestConnectionAsync(testUrl, true, existingSettings, useHttpClient).Result;

                    if (result.ExistingProxyConnectionSuccess)
                    {
                        result.FinalConnectionSuccess = true;
                        result.ProxyRequired = true;
                        result.ProxySettings = existingSettings;
                        return result;
                    }
                }

                // Only Retry presses count toward maxRetries. A ConfigureProxy round whose dialog
                // reports no change returns to the No Connection window without using an attempt.
                // The loop therefore ends only on Cancel, a passing test, a saved proxy change, or
                // the third failed Retry.
                const int maxRetries = 3;
                int attemptCount = 0;
                bool proxyConfigurationChanged = false;

                while (attemptCount < maxRetries)
                {
                    result.NoConnectionDialogShown = true;
                    // Each round shows the window with the given owner and no log or zip path.
                    var noConnResult = ShowNoConnectionDialog(parentWindow);
                    result.NoConnectionResult = noConnResult.Item1;
                    result.DontShowAgainSelected = noConnResult.Item2;

                    switch (noConnResult.Item1)
                    {
                        case NoConnectionDialogResult.Cancel:
                            // Cancel returns at once with FinalConnectionSuccess still false.
                            result.UserCancelledProcess = true;
                            return result;

                        case NoConnectionDialogResult.Retry:
                            // A retry tests direct first, then the stored proxy if one qualified
                            // earlier.
                            result.FinalConnectionSuccess = TestConnectionAsync(testUrl, false, null, useHttpClient).Result;

                            if (!result.FinalConnectionSuccess && existingProxyAvailable)
                            {
                                result.FinalConnectionSuccess = TestConnectionAsync(testUrl, true, existingSettings, useHttpClient).Result;
                                if (result.FinalConnectionSuccess)
                                {
                                    result.ProxyRequired = true;
                                    result.ProxySettings = existingSettings;
                                }
                            }

                            if (result.FinalConnectionSuccess)
                            {
                                return result;
                            }

                            attemptCount++;
                            // With maxRetries at 3, the first two failed retries show the No
                            // Connection window again; the third shows the no-internet message and
                            // returns.
                            if (attemptCount >= maxRetries)
                            {
                                ShowNoInternetMessage(parentWindow);
                                result.FinalConnectionSuccess = false;
                                return result;
                            }
                            break;

                        case NoConnectionDialogResult.ConfigureProxy:
                            result.ProxyDialogShown = true;

                            // A saved change ends the flow after one test with the reloaded
                            // settings, whether that test passes or fails. A failing test also
                            // shows the no-internet message.
                            bool proxyChanged = ShowProxySettingsDialogSafely(parentWindow);
                            result.ProxyConfigurationChanged = proxyChanged;

                            if (proxyChanged)
                            {
                                proxyConfigurationChanged = true;

                                var updatedSettings = ProxyCredentialManager.LoadProxySettings();

                                // Tested with useProxy true. If CreateWebProxy yields null,
                                // TestConnectionAsync turns proxy use off and the test runs
                                // direct.
                                result.FinalConnectionSuccess = TestConnectionAsync(testUrl, true, updatedSettings, useHttpClient).Result;

                                if (result.FinalConnectionSuccess)
                                {
                                    result.ProxyRequired = true;
                                    result.ProxySettings = updatedSettings;
                                    return result;
                                }
                                else
                                {
                                    ShowNoInternetMessage(parentWindow);
                                    result.FinalConnectionSuccess = false;
                                    return result;
                                }
                            }
                            else
                            {
                                if (proxyConfigurationChanged)
                                {
                                    ShowNoInternetMessage(parentWindow);
                                    result.FinalConnectionSuccess = false;
                                    return result;
                                }
                            }
                            break;
                    }
                }

                result.FinalConnectionSuccess = false;
                return result;
            });
        }

        /// <summary>
        /// Tests connection to a URL with optional proxy support using HttpClient or HttpWebRequest.
        /// </summary>
        private static Task<bool> TestConnectionAsync(string testUrl, bool useProxy, ProxySettings proxySettings, bool useHttpClient)
        {
            // Runs on the thread pool and blocks there on the request. Every failure, including
            // timeouts, name-resolution errors and the AggregateException that .Result wraps them
            // in, is logged at Information level and gives false.
            return Task.Run(() =>
            {
                try
                {
                    if (useHttpClient)
                    {
                        using (var handler = new HttpClientHandler())
                        {
                            // A proxy is used only when it is both requested and supplied. A null
                            // proxy from CreateWebProxy also means a direct test.
                            if (useProxy && proxySettings != null)
                            {
                                var webProxy = proxySettings.CreateWebProxy();
                                if (webProxy != null)
                                {
                                    handler.Proxy = webProxy;
                                    handler.UseProxy = true;
                                }
                                else
                                {
                                    handler.UseProxy = false;
                                }
                            }
                            else
                            {
                                // UseProxy false keeps the system default proxy out, so this test
                                // is direct.
                                handler.UseProxy = false;
                            }

                            var client = new HttpClient(handler);
                            // Fixed 30-second limit; a slower response throws and is reported as
                            // false.
                            client.Timeout = TimeSpan.FromSeconds(30);

                            using (client)
                            {
                                var response = client.GetAsync(testUrl).Result;
                                // Any non-success status, such as 404 or 407, counts as a failure.
                                return response.IsSuccessStatusCode;
                            }
                        }
                    }
                    else
                    {
                        // On the HttpWebRequest path, an error status makes the response call
                        // throw WebException, so reaching the using block means success.
                        var request = WebRequest.CreateHttp(testUrl);
                        request.Timeout = 30000;

                        // When no proxy is applied, the request keeps its default proxy rather
                        // than being forced direct as in the HttpClient branch.
                        if (useProxy && proxySettings != null)
                        {
                            var proxy = proxySettings.CreateWebProxy();
                            if (proxy != null)
                            {
                                request.Proxy = proxy;
                            }
                        }

                        using (var response = request.GetResponseAsync().Result)
                        {
                            // The response is disposed at once; getting one is all that matters.
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Information("Connection test failed: {Error}", ex.Message);
                    return false;
                }
            });
        }

        #region Dialog Management

        /// <summary>
        /// Shows the No Connection dialog and returns the user's choice.
        /// </summary>
        private static Tuple<NoConnectionDialogResult, bool, bool> ShowNoConnectionDialog(string logFilePath = null)
        {
            // Forwards with no owner and no zip path.
            return ShowNoConnectionDialog(null, logFilePath, null);
        }

        /// <summary>
        /// Shows the No Connection dialog with optional owner and returns the user's choice.
        /// </summary>
        private static Tuple<NoConnectionDialogResult, bool, bool> ShowNoConnectionDialog(Window parentWindow, string logFilePath = null, string zipFilePath = null, bool remoteSupportCurrentlyDisabled = false)
        {
            if (parentWindow == null)
            {
                parentWindow = WindowTracker.GetActiveWindow();
            }

            // Cancel is the default, so a window that throws counts as the user cancelling.
            NoConnectionDialogResult userChoice = NoConnectionDialogResult.Cancel;
            bool dontShowAgain = false;
            bool remoteSupportToggled = false;

            // Shown directly for an STA caller; otherwise it runs on a new STA thread while the
            // caller blocks on Join.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                try
                {
                    var result = WindowTracker.ShowNoConnectionWindow(parentWindow, logFilePath, zipFilePath, remoteSupportCurrentlyDisabled);
                    userChoice = result.Item1;
                    dontShowAgain = result.Item2;
                    remoteSupportToggled = result.Item3;
                }
                catch (Exception ex)
                {
                    Logger.Error("Error showing NoConnectionWindow on main thread: {Error}", ex.Message);
                    userChoice = NoConnectionDialogResult.Cancel;
                }
            }
            else
            {
                // The closure writes the three locals, which are read only after Join returns.
                var thread = new Thread(() =>
                {
                    try
                    {
                        var result = WindowTracker.ShowNoConnectionWindow(parentWindow, logFilePath, zipFilePath, remoteSupportCurrentlyDisabled);
                        userChoice = result.Item1;
                        dontShowAgain = result.Item2;
                        remoteSupportToggled = result.Item3;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error showing NoConnectionWindow: {Error}", ex.Message);
                        userChoice = NoConnectionDialogResult.Cancel;
                    }
                });

                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
            }

            return Tuple.Create(userChoice, dontShowAgain, remoteSupportToggled);
        }

        /// <summary>
        /// Shows a message when no internet connection is available.
        /// </summary>
        private static void ShowNoInternetMessage()
        {
            // Forwards with no owner.
            ShowNoInternetMessage(null);
        }

        /// <summary>
        /// Shows a message when no internet connection is available with optional owner.
        /// </summary>
        private static void ShowNoInternetMessage(Window parentWindow)
        {
            if (parentWindow == null)
            {
                parentWindow = WindowTracker.GetActiveWindow();
            }

            // Same thread rule as the other dialogs: shown directly for an STA caller, otherwise
            // on a new STA thread that is joined before returning.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                try
                {
                    // Text and title come from the localized ProxySettingsWindow dictionary
                    // through GetResource.
                    System.Windows.MessageBox.Show(
                            GetResource("ProxyHelper.NoInternet.Message"),
                            GetResource("ProxyHelper.NoInternet.Title"),
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Exclamation);
                }
                catch (Exception ex)
                {
                    // A failure to show the box is only logged, and the caller carries on either
                    // way.
                    Logger?.Error("Error showing no internet message on main thread: {Error}", ex.Message);
                }
            }
            else
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        System.Windows.MessageBox.Show(
                            GetResource("ProxyHelper.NoInternet.Message"),
                            GetResource("ProxyHelper.NoInternet.Title"),
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Exclamation);
                    }
                    catch (Exception ex)
                    {
                        Logger?.Error("Error showing no internet message: {Error}", ex.Message);
                    }
                });

                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
            }
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// Gets a summary of the current proxy configuration.
        /// </summary>
        public static string GetProxyConfigurationSummary()
        {
            try
            {
                // Reads raw storage without the AutoDetect refresh. Any error, including null
                // settings, becomes a message string rather than an exception.
                var settings = ProxyCredentialManager.LoadProxySettings();
                return settings.GetDisplaySummary();
            }
            catch (Exception ex)
            {
                return $"Error reading proxy settings: {ex.Message}";
            }
        }
        #endregion

        #endregion
    }
}
