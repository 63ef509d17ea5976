using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ProxyFramework.Models;
using System.Runtime.InteropServices;
using System.ComponentModel;
using ProxyFramework.Helpers;
using Serilog;
using Newtonsoft.Json;

namespace ProxyFramework.Storage
{
    /// <summary>
    /// Provides secure storage for proxy settings and credentials using Windows DPAPI and the Credential Manager.
    /// </summary>
    public static class ProxyCredentialManager
    {
        /// <summary>
        /// The registry key path for storing proxy settings (under the current user).
        /// </summary>
        private const string REGISTRY_KEY_PATH = @"SOFTWARE\OblerelConnect\ProxySettings";
        /// <summary>
        /// The registry value name for storing the serialized proxy settings.
        /// </summary>
        private const string SETTINGS_VALUE_NAME = "ProxyConfig";
        /// <summary>
        /// The registry value name for storing the encrypted proxy credentials (username/password) as a blob.
        /// </summary>
        private const string CREDENTIALS_VALUE_NAME = "ProxyCredentials";
        /// <summary>
        /// The Windows Credential Manager target name for storing user proxy credentials.
        /// </summary>
        private const string CREDENTIAL_TARGET = "OblerelConnectProxySettings";
        /// <summary>
        /// Credential type: generic.
        /// </summary>
        private const uint CRED_TYPE_GENERIC = 1;
        /// <summary>
        /// Credential persist type: session only.
        /// </summary>
        private const uint CRED_PERSIST_SESSION = 1;
        /// <summary>
        /// Credential persist type: local machine.
        /// </summary>
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
        /// <summary>
        /// Credential persist type: enterprise (not roamed, but available to all sessions).
        /// </summary>
        private const uint CRED_PERSIST_ENTERPRISE = 3; // Not roamed, but available to all sessions

        /// <summary>
        /// Represents a native Windows credential structure for P/Invoke.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            /// <summary>
            /// Special behavior flags for the credential.
            /// </summary>
            public uint Flags;
            /// <summary>
            /// The type of credential (generic, domain, etc.).
            /// </summary>
            public uint Type;
            /// <summary>
            /// The name of the credential target.
            /// </summary>
            public string TargetName;
            /// <summary>
            /// A user-defined comment for the credential.
            /// </summary>
            public string Comment;
            /// <summary>
            /// The time when the credential was last written.
            /// </summary>
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            /// <summary>
            /// The size, in bytes, of the credential blob.
            /// </summary>
            public uint CredentialBlobSize;
            /// <summary>
            /// A pointer to the credential blob (secret data).
            /// </summary>
            public IntPtr CredentialBlob;
            /// <summary>
            /// The persistence type for the credential.
            /// </summary>
            public uint Persist;
            /// <summary>
            /// The number of application-defined attributes.
            /// </summary>
            public uint AttributeCount;
            /// <summary>
            /// A pointer to an array of attribute structures.
            /// </summary>
            public IntPtr Attributes;
            /// <summary>
            /// The alias for the credential target.
            /// </summary>
            public string TargetAlias;
            /// <summary>
            /// The username for the credential.
            /// </summary>
            public string UserName;
        }

        /// <summary>
        /// Writes a credential to the Windows Credential Manager.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);

        /// <summary>
        /// Reads a credential from the Windows Credential Manager.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

        /// <summary>
        /// Deletes a credential from the Windows Credential Manager.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint flags);

        /// <summary>
        /// Frees memory allocated by Credential Manager APIs.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern void CredFree([In] IntPtr cred);

        /// <summary>
        /// Gets or sets the logger instance for diagnostic and error logging.
        /// </summary>
        public static Serilog.ILogger Logger
        {
            // Both classes share one logger: setting it here also replaces the one ProxyHelper
            // uses.
            get => ProxyHelper.Logger;
            set => ProxyHelper.Logger = value;
        }

        /// <summary>
        /// Checks if any proxy settings have been saved in the registry.
        /// </summary>
        /// <returns>True if proxy settings exist, false otherwise.</returns>
        public static bool HasSavedProxySettings()
        {
            // A missing key, a missing value, an empty string and any registry error all count as
            // "nothing saved".
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                if (key != null)
                {
                    var serialized = key.GetValue(SETTINGS_VALUE_NAME) as string;
                    return !string.IsNullOrEmpty(serialized);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the specified proxy settings to the current user registry hive and Credential Manager.
        /// </summary>
        /// <param name="settings">The proxy settings to save.</param>
        /// <param name="saveToBothHives">Not used; settings are always saved to HKCU only.</param>
        /// <exception cref="InvalidOperationException">Thrown if saving to registry fails.</exception>
        public static void SaveProxySettings(ProxySettings settings, bool saveToBothHives = true)
        {
            try
            {
                // Load existing settings to check if proxy address changed
                var existingSettings = LoadProxySettings();
                // LoadProxySettings catches its own errors and returns defaults, so with nothing
                // saved the old address comes back empty and no old-server cleanup runs.
                var oldProxyAddress = existingSettings?.ProxyAddress;
                
                // Create the configuration object to serialize as JSON
                var config = new
                {
                    settings.ProxyType,
                    settings.ProxyAddress,
                    settings.Port
                };
                // Only type, address and port go into ProxyConfig; the username and password are
                // never part of this JSON.
                string serialized = JsonConvert.SerializeObject(config);

                // Write ONLY to HKCU (user context) - NOT HKLM!
                // HKLM is per-machine and requires admin rights, which would make it shared across all users
                {
                    // The settings are written before any credential store is touched, so a later
                    // credential failure rethrows but leaves the new address in the registry.
                    using var userKey = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                    if (userKey != null)
                    {
                        userKey.SetValue(SETTINGS_VALUE_NAME, serialized);
                        Logger?.Information("Saved proxy settings to HKCU (user context)");
                    }
                    else
                    {
                        throw new InvalidOperationException("Failed to create registry key in HKCU.");
                    }
                }

                // Delete credentials for old proxy server if address changed
                if (!string.IsNullOrEmpty(oldProxyAddress) && oldProxyAddress != settings.ProxyAddress)
                {
                    // This runs after the new address is written, so the credential entry under
                    // the old host name does not outlive the switch.
                    DeleteProxyServerCredentials(oldProxyAddress);
                }

                // Handle credentials separately:
                // 1. Windows Credential Manager (stores username:password together)
                // 2. Registry for HTTP client (stores encrypted blob in CURRENT_USER registry hive)
                if (!string.IsNullOrEmpty(settings.Username) || !string.IsNullOrEmpty(settings.Password))
                {
                    // Save credentials to Windows Credential Manager
                    SaveCredentialsToCredentialManager(settings.Username ?? string.Empty, settings.Password ?? string.Empty);
                    
                    // Also save encrypted credentials to registry for HTTP client
                    // Note: MSI will copy this to HKLM
                    SaveEncryptedCredentialsToRegistry(settings.Username ?? string.Empty, settings.Password ?? string.Empty);
                    
                    // Also save credentials with the proxy server address as target
                    if (!string.IsNullOrEmpty(settings.ProxyAddress))
                    {
                        // This per-server entry is best effort: the method logs its own failures
                        // and never throws, unlike the main Credential Manager write.
                        SaveProxyServerCredentials(settings.ProxyAddress, settings.Username ?? string.Empty, settings.Password ?? string.Empty);
                    }
                }
                else
                {
                    // Remove credentials if no username/password is provided
                    DeleteCredentialsFromCredentialManager();
                    // When both username and password are empty, every credential store is
                    // cleared, so an earlier login cannot stay in effect after it is blanked out.
                    DeleteEncryptedCredentialsFromRegistry();
                    
                    // Also delete proxy server credentials
                    if (!string.IsNullOrEmpty(settings.ProxyAddress))
                    {
                        DeleteProxyServerCredentials(settings.ProxyAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the Win32Exception from CredWrite, reaches callers as
                // InvalidOperationException with the original as the inner exception.
                Logger.Error(ex, "Failed to save proxy settings securely.");
                throw new InvalidOperationException("Failed to save proxy settings securely.", ex);
            }
        }

        /// <summary>
        /// Loads the saved proxy settings from the registry and Credential Manager.
        /// Credentials are loaded from Credential Manager (registry credentials are ignored).
        /// </summary>
        /// <returns>A <see cref="ProxySettings"/> object containing the loaded or default values.</returns>
        public static ProxySettings LoadProxySettings()
        {
            // The defaults come back unchanged when the key is absent, and partly filled settings
            // come back when reading fails midway.
            var settings = new ProxySettings();

            try
            {
                // Only load from HKCU (user context)
                using var userKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);

                if (userKey != null)
                {
                    var serialized = userKey.GetValue(SETTINGS_VALUE_NAME) as string;

                    // Logging the raw value exposes no secret, because ProxyConfig holds no
                    // credentials.
                    Logger?.Debug("LoadProxySettings: Read registry value 'ProxyConfig': {Value}", serialized ?? "(null)");

                    if (!string.IsNullOrEmpty(serialized))
                    {
                        // Deserialize JSON into a JObject
                        var obj = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(serialized);
                        Newtonsoft.Json.Linq.JToken? proxyTypeToken, proxyAddressToken, portToken;
                        // ProxyType
                        if (obj.TryGetValue("ProxyType", out proxyTypeToken))
                        {
                            var rawProxyType = proxyTypeToken.ToString();
                            if (!string.IsNullOrEmpty(rawProxyType))
                            {
                                // First, try to parse as int
                                if (int.TryParse(rawProxyType, out int intVal) && Enum.IsDefined(typeof(ProxyType), intVal))
                                {
                                    settings.ProxyType = (ProxyType)intVal;
                                }
                                else if (Enum.TryParse<ProxyType>(rawProxyType, out ProxyType proxyType))
                                {
                                    // Fallback for string enum names
                                    settings.ProxyType = proxyType;
                                }
                            }
                        }
                        // ProxyAddress
                        if (obj.TryGetValue("ProxyAddress", out proxyAddressToken))
                        {
                            // For a string token ToString gives the bare text without JSON quotes.
                            settings.ProxyAddress = proxyAddressToken.ToString() ?? string.Empty;
                        }
                        // Port
                        if (obj.TryGetValue("Port", out portToken))
                        {
                            int port;
                            // An unparsable or non-integer port leaves port at 0, because TryParse
                            // sets its out value to 0 on failure.
                            int.TryParse(portToken.ToString(), out port);
                            settings.Port = port;
                        }
                    }

                    // Load credentials from Windows Credential Manager
                    Logger?.Debug("LoadProxySettings: Attempting to load credentials from Credential Manager");
                    // Credentials are read only from the Credential Manager, and only when the
                    // settings key exists; the DPAPI registry value is never read back here.
                    var credentials = LoadCredentialsFromCredentialManager();
                    settings.Username = credentials.Item1;
                    settings.Password = credentials.Item2;
                }
                else
                {
                    Logger?.Debug("No proxy settings found in HKCU (user registry)");
                    return settings;
                }
                
                // The username and password are logged only as [SET] or [EMPTY], never as their
                // values.
                Logger?.Information("LoadProxySettings: Loaded settings - ProxyType={ProxyType}, Address={Address}, Port={Port}, Username={Username}, Password={Password}", 
                    settings.ProxyType, settings.ProxyAddress, settings.Port, 
                    string.IsNullOrEmpty(settings.Username) ? "[EMPTY]" : "[SET]", 
                    string.IsNullOrEmpty(settings.Password) ? "[EMPTY]" : "[SET]");
            }
            catch (Exception ex)
            {
                // This warning is the only trace of a load failure; callers get whatever was
                // filled in before it.
                Logger.Warning(ex, "Failed to load proxy settings.");
            }

            return settings;
        }

        /// <summary>
        /// Clears the saved proxy settings from the registry and securely deletes stored credentials in Credential Manager.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if clearing settings fails.</exception>
        public static void ClearProxySettings()
        {
            try
            {
                // Load proxy address before clearing to delete proxy server credentials
                var settings = LoadProxySettings();
                
                // Only clear from HKCU (user context)
                using var userKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true);
                // Passing false makes a missing value a no-op; the key itself is null when it was
                // never created.
                userKey?.DeleteValue(SETTINGS_VALUE_NAME, false);
                userKey?.DeleteValue(CREDENTIALS_VALUE_NAME, false); // Delete DPAPI credentials
                Logger?.Information("Cleared proxy settings from HKCU (user context)");
                
                // Delete credentials from Windows Credential Manager
                DeleteCredentialsFromCredentialManager();
                
                // Also delete proxy server-specific credentials
                if (!string.IsNullOrEmpty(settings.ProxyAddress))
                {
                    DeleteProxyServerCredentials(settings.ProxyAddress);
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Failed to clear proxy settings.");
                throw new InvalidOperationException("Failed to clear proxy settings.", ex);
            }
        }

        /// <summary>
        /// Determines whether proxy settings exist in the registry.
        /// </summary>
        /// <returns>True if settings exist; otherwise, false.</returns>
        public static bool ProxySettingsExist()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                // Unlike HasSavedProxySettings, an empty ProxyConfig string counts as existing
                // here.
                return key?.GetValue(SETTINGS_VALUE_NAME) != null;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to check if proxy settings exist.");
                return false;
            }
        }

        /// <summary>
        /// Saves credentials to Windows Credential Manager.
        /// </summary>
        /// <param name="username">Username to save.</param>
        /// <param name="password">Password to save.</param>
        private static void SaveCredentialsToCredentialManager(string username, string password)
        {
            // Store username and password together separated by newline
            var credentialData = username + "\n" + password;
            // UTF-16 matches the Unicode marshalling, and the blob size is in bytes: "ab" + "\n" +
            // "cd" is 5 chars, so 10 bytes.
            var credentialBytes = Encoding.Unicode.GetBytes(credentialData);
            
            var credential = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = CREDENTIAL_TARGET,
                CredentialBlobSize = (uint)credentialBytes.Length,
                CredentialBlob = Marshal.AllocHGlobal(credentialBytes.Length),
                Persist = CRED_PERSIST_ENTERPRISE, // Enterprise persistence (not roamed, but available to all sessions)
                AttributeCount = 0,
                Attributes = IntPtr.Zero,
                TargetAlias = string.Empty,
                UserName = username,
                Comment = "OblerelConnect Proxy Credentials"
            };

            // Copy credential data to unmanaged memory
            Marshal.Copy(credentialBytes, 0, credential.CredentialBlob, credentialBytes.Length);

            bool success = CredWrite(ref credential, 0);
            
            // Free allocated memory
            Marshal.FreeHGlobal(credential.CredentialBlob);

            // SetLastError = true captures the error at the CredWrite call, so freeing memory
            // first does not lose it.
            if (!success)
            {
                var error = Marshal.GetLastWin32Error();
                Logger?.Error("Failed to save credentials to Credential Manager. Error code: {Error}", error);
                throw new Win32Exception(error, "Failed to save credentials to Windows Credential Manager.");
            }

            Logger?.Information("Successfully saved credentials to Credential Manager");
        }

        /// <summary>
        /// Loads credentials from Windows Credential Manager.
        /// </summary>
        /// <returns>Tuple containing (username, password), or empty strings if not found.</returns>
        private static Tuple<string, string> LoadCredentialsFromCredentialManager()
        {
            IntPtr credPtr;
            // A failed read, such as no entry existing, gives two empty strings and logs nothing.
            bool success = CredRead(CREDENTIAL_TARGET, CRED_TYPE_GENERIC, 0, out credPtr);

            if (success)
            {
                var credential = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                var credentialBytes = new byte[credential.CredentialBlobSize];
                Marshal.Copy(credential.CredentialBlob, credentialBytes, 0, (int)credential.CredentialBlobSize);
                
                var credentialData = Encoding.Unicode.GetString(credentialBytes);
                // Only the first two newline-separated parts are used, so text after a second
                // newline in the password is dropped.
                var parts = credentialData.Split('\n');
                var username = parts.Length > 0 ? parts[0] : string.Empty;
                var password = parts.Length > 1 ? parts[1] : string.Empty;
                
                // The blob has already been copied into managed memory, so the native buffer can
                // be freed here.
                CredFree(credPtr);
                return Tuple.Create(username, password);
            }

            return Tuple.Create(string.Empty, string.Empty);
        }

        /// <summary>
        /// Deletes credentials from Windows Credential Manager.
        /// </summary>
        private static void DeleteCredentialsFromCredentialManager()
        {
            // The result is ignored, so deleting an entry that does not exist is not treated as an
            // error.
            CredDelete(CREDENTIAL_TARGET, CRED_TYPE_GENERIC, 0);
        }

        /// <summary>
        /// Saves credentials for a specific proxy server to Windows Credential Manager,
        /// using the proxy server address as the target name.
        /// </summary>
        /// <param name="proxyAddress">The proxy server address (hostname or IP).</param>
        /// <param name="username">Username to save.</param>
        /// <param name="password">Password to save.</param>
        private static void SaveProxyServerCredentials(string proxyAddress, string username, string password)
        {
            try
            {
                // Store username and password together separated by newline
                var credentialData = username + "\n" + password;
                var credentialBytes = Encoding.Unicode.GetBytes(credentialData);
                
                var credential = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = proxyAddress, // The proxy server address is the target name
                    CredentialBlobSize = (uint)credentialBytes.Length,
                    CredentialBlob = Marshal.AllocHGlobal(credentialBytes.Length),
                    Persist = CRED_PERSIST_ENTERPRISE, // Enterprise persistence (not roamed, but available to all sessions)
                    AttributeCount = 0,
                    Attributes = IntPtr.Zero,
                    TargetAlias = string.Empty,
                    UserName = username,
                    Comment = "OblerelConnect Proxy Credentials for " + proxyAddress
                };

                // Copy credential data to unmanaged memory
                Marshal.Copy(credentialBytes, 0, credential.CredentialBlob, credentialBytes.Length);

                bool success = CredWrite(ref credential, 0);
                
                // Free allocated memory
                Marshal.FreeHGlobal(credential.CredentialBlob);

                if (!success)
                {
                    var error = Marshal.GetLastWin32Error();
                    Logger?.Warning("Failed to save proxy server credentials. Error code: {Error}", error);
                    // Don't throw - this is a secondary feature, main credential storage already succeeded
                }
                else
                {
                    Logger.Information("Saved proxy server credentials for WebBrowser control: " + proxyAddress);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to save proxy server credentials for " + proxyAddress);
                // Don't throw - this is a secondary feature
            }
        }

        /// <summary>
        /// Deletes proxy server credentials from Windows Credential Manager.
        /// </summary>
        /// <param name="proxyAddress">The proxy server address.</param>
        private static void DeleteProxyServerCredentials(string proxyAddress)
        {
            try
            {
                // CredDelete reports failure through its return value, which is ignored, so the
                // catch covers almost nothing and the success line is logged either way.
                CredDelete(proxyAddress, CRED_TYPE_GENERIC, 0);
                Logger.Information("Deleted proxy server credentials: " + proxyAddress);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to delete proxy server credentials for " + proxyAddress);
                // Don't throw - this is a secondary feature
            }
        }
        
        /// <summary>
        /// Saves encrypted credentials to registry for HTTP client authentication.
        /// Note: MSI installer will copy these to HKLM.
        /// </summary>
        /// <param name="username">Username to save.</param>
        /// <param name="password">Password to save.</param>
        private static void SaveEncryptedCredentialsToRegistry(string username, string password)
        {
            try
            {
                var credentialData = username + "\n" + password;
                // LocalMachine scope lets any account on this machine decrypt the blob, not just
                // the user who saved it; this copy is UTF-8 while the Credential Manager copy is
                // UTF-16.
                var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(credentialData), null, DataProtectionScope.LocalMachine);
                var encryptedBase64 = Convert.ToBase64String(encrypted);
                
                using var userKey = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                // A failure here is only logged, so SaveProxySettings still reports success
                // without this registry copy.
                userKey?.SetValue(CREDENTIALS_VALUE_NAME, encryptedBase64);
                Logger?.Information("Saved DPAPI credentials to HKCU (user context, MSI will copy to HKLM)");
            }
            catch (Exception ex)
            {
                Logger?.Warning(ex, "Failed to encrypt and save credentials to HKCU");
            }
        }
        
        /// <summary>
        /// Deletes DPAPI credentials from registry.
        /// </summary>
        private static void DeleteEncryptedCredentialsFromRegistry()
        {
            try
            {
                using var userKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true);
                userKey?.DeleteValue(CREDENTIALS_VALUE_NAME, false);
                Logger?.Information("Deleted DPAPI credentials from HKCU (user context)");
            }
            catch (Exception ex)
            {
                Logger?.Warning(ex, "Failed to delete DPAPI credentials from HKCU");
            }
        }
    }
}
