using System;

namespace ProxyFramework.Helpers
{
    /// <summary>
    /// Internal helper class for tracking proxy window instances within ProxyHelper
    /// This class is designed for in-process window management only.
    /// </summary>
    internal static class WindowTracker
    {
        // ================================
        // WINDOW METHODS
        // ================================

        /// <summary>
        /// Shows the ProxySettingsWindow with proper parent relationship
        /// </summary>
        /// <param name="parentWindow">Optional parent window for proper modal relationship</param>
        /// <param name="showInstallationMessage">Whether to show installation complete message</param>
        /// <returns>True if the dialog was closed with a positive result, false otherwise</returns>
        public static bool ShowProxySettingsWindow(System.Windows.Window parentWindow = null, bool showInstallationMessage = false)
        {
            // The lock is held for the whole modal session, so CloseAllWindows or a second Show
            // call on another thread waits until this dialog returns. A re-entrant call on the
            // same thread, for example from the dialog's own message loop, is not blocked because
            // Monitor locks are re-entrant.
            lock (_lock)
            {
                try
                {
                    // Close any existing instance
                    var existingWindow = _proxySettingsWindowRef.Target as UI.ProxySettingsWindow;
                    // IsLoaded filters out a window that was created but never shown or has
                    // already closed, so Close is only attempted on a live instance.
                    if (existingWindow != null && existingWindow.IsLoaded)
                    {
                        try
                        {
                            // Closing the earlier instance makes its own ShowDialog return, which
                            // keeps at most one settings dialog open at a time.
                            existingWindow.Close();
                        }
                        catch (Exception ex)
                        {
                            ProxyHelper.Logger?.Warning(ex, "Error closing existing ProxySettingsWindow");
                        }
                    }

                    // Create new window instance
                    var window = new UI.ProxySettingsWindow(showInstallationMessage);
                    _proxySettingsWindowRef.Target = window;

                    // Set parent if provided and valid
                    if (parentWindow != null &&
                        parentWindow.IsVisible &&
                        parentWindow.WindowState != System.Windows.WindowState.Minimized &&
                        parentWindow.ActualWidth > 100 &&
                        parentWindow.ActualHeight > 100 &&
                        !double.IsNaN(parentWindow.Left) &&
                        !double.IsNaN(parentWindow.Top))
                    {
                        // Owner is set only when the parent passes every check above. A hidden,
                        // minimized, tiny (100 px or less on a side) or unplaced (NaN Left/Top)
                        // parent would give a bad CenterOwner position, so the dialog falls back
                        // to screen centre.
                        window.Owner = parentWindow;
                        window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    }

                    // Bring window to front
                    window.Topmost = true;
                    // Setting Topmost true then false raises the new window above others without
                    // leaving it pinned on top once it is shown.
                    window.Topmost = false;

                    // Show modal dialog
                    var result = window.ShowDialog();
                    // ShowDialog blocks until the window closes, so the reference is cleared only
                    // after the user has finished with it and is no longer tracked as open.
                    _proxySettingsWindowRef.Target = null;

                    // ShowDialog returns a nullable bool, and both null and false count as a
                    // negative result.
                    return result == true;
                }
                catch (Exception ex)
                {
                    ProxyHelper.Logger?.Error(ex, "Error showing ProxySettingsWindow");
                    // The reference is cleared on failure so a half-built window is not later
                    // treated as the open instance.
                    _proxySettingsWindowRef.Target = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Shows the NoConnectionWindow with proper parent relationship
        /// </summary>
        /// <param name="parentWindow">Optional parent window for proper modal relationship</param>
        /// <param name="logFilePath">Path to the log file location</param>
        /// <param name="zipFilePath">Path to zip file location (if created)</param>
        /// <param name="remoteSupportCurrentlyDisabled">Whether remote support is currently disabled</param>
        /// <returns>Tuple containing: (user choice, don't show again checkbox value, remote support toggled)</returns>
        public static System.Tuple<ProxyFramework.Models.NoConnectionDialogResult, bool, bool> ShowNoConnectionWindow(
            System.Windows.Window parentWindow = null,
            string logFilePath = null,
            string zipFilePath = null,
            bool remoteSupportCurrentlyDisabled = false)
        {
            lock (_lock)
            {
                try
                {
                    // Close any existing instance
                    var existingWindow = _noConnectionWindowRef.Target as UI.NoConnectionWindow;
                    if (existingWindow != null && existingWindow.IsLoaded)
                    {
                        try
                        {
                            existingWindow.Close();
                        }
                        catch (Exception ex)
                        {
                            ProxyHelper.Logger?.Warning(ex, "Error closing existing NoConnectionWindow");
                        }
                    }

                    // Create new window instance
                    var window = new UI.NoConnectionWindow();
                    // The window is tracked before it is shown so that a concurrent
                    // CloseAllWindows or a repeat call can find and close it.
                    _noConnectionWindowRef.Target = window;

                    // Set log file paths if provided
                    if (!string.IsNullOrEmpty(logFilePath))
                    {
                        // Empty or null paths are skipped, which leaves the window's own default
                        // values in place.
                        window.LogFilePath = logFilePath;
                    }
                    if (!string.IsNullOrEmpty(zipFilePath))
                    {
                        window.ZipFilePath = zipFilePath;
                    }

                    // Set remote support status
                    window.RemoteSupportCurrentlyDisabled = remoteSupportCurrentlyDisabled;

                    // Set parent if provided and valid
                    if (parentWindow != null &&
                        parentWindow.IsVisible &&
                        parentWindow.WindowState != System.Windows.WindowState.Minimized &&
                        parentWindow.ActualWidth > 100 &&
                        parentWindow.ActualHeight > 100 &&
                        !double.IsNaN(parentWindow.Left) &&
                        !double.IsNaN(parentWindow.Top))
                    {
                        window.Owner = parentWindow;
                        window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    }

                    // Bring window to front
                    window.Topmost = true;
                    window.Topmost = false;

                    // Show modal dialog
                    window.ShowDialog();
                    // The results are read from the window after it has closed. Its properties are
                    // still readable even though the window is gone.
                    var result = System.Tuple.Create(window.UserChoice, window.DontShowAgain, window.RemoteSupportToggled);
                    _noConnectionWindowRef.Target = null;

                    // Return user choice, don't show again checkbox value, and remote support toggle result
                    return result;
                }
                catch (Exception ex)
                {
                    ProxyHelper.Logger?.Error(ex, "Error showing NoConnectionWindow");
                    _noConnectionWindowRef.Target = null;
                    // Any failure is reported as Cancel with both flags false, so callers always
                    // get a tuple and never an exception.
                    return System.Tuple.Create(ProxyFramework.Models.NoConnectionDialogResult.Cancel, false, false);
                }
            }
        }

        /// <summary>
        /// Gets the currently active application window for use as parent
        /// </summary>
        /// <returns>The active window or null if none found</returns>
        public static System.Windows.Window GetActiveWindow()
        {
            try
            {
                // Try to get the main window first
                if (System.Windows.Application.Current?.MainWindow != null &&
                    System.Windows.Application.Current.MainWindow.IsVisible)
                {
                    // MainWindow is preferred when it is visible, even if it is minimized.
                    // ShowProxySettingsWindow and ShowNoConnectionWindow then reject a minimized
                    // parent and centre on the screen instead.
                    return System.Windows.Application.Current.MainWindow;
                }

                // Fall back to any visible window
                if (System.Windows.Application.Current?.Windows != null)
                {
                    // This returns the first visible, non-minimized window in Application.Windows
                    // order. That is not necessarily the window that has focus.
                    foreach (System.Windows.Window window in System.Windows.Application.Current.Windows)
                    {
                        if (window.IsVisible && window.WindowState != System.Windows.WindowState.Minimized)
                        {
                            return window;
                        }
                    }
                }

                // Null is returned when there is no Application.Current or no suitable window. The
                // Show methods accept null and centre the dialog on the screen.
                return null;
            }
            catch (Exception ex)
            {
                ProxyHelper.Logger?.Warning(ex, "Error getting active window");
                return null;
            }
        }

        /// <summary>
        /// Closes all tracked proxy windows safely
        /// </summary>
        public static void CloseAllWindows()
        {
            lock (_lock)
            {
                try
                {
                    // The Target is read under the lock, but the window may already have been
                    // collected, in which case the cast yields null and nothing is closed.
                    var proxySettingsWindow = _proxySettingsWindowRef.Target as UI.ProxySettingsWindow;
                    if (proxySettingsWindow != null && proxySettingsWindow.IsLoaded)
                    {
                        proxySettingsWindow.Close();
                    }

                    var noConnectionWindow = _noConnectionWindowRef.Target as UI.NoConnectionWindow;
                    if (noConnectionWindow != null && noConnectionWindow.IsLoaded)
                    {
                        // If closing the first window throws, this second close is skipped, but
                        // the finally block still clears both references.
                        noConnectionWindow.Close();
                    }
                }
                catch (Exception ex)
                {
                    ProxyHelper.Logger?.Warning(ex, "Error closing proxy windows");
                }
                finally
                {
                    // Both references are cleared even when Close fails, so tracking never points
                    // to a window that this method tried to dispose of.
                    _proxySettingsWindowRef.Target = null;
                    _noConnectionWindowRef.Target = null;
                }
            }
        }

        // ================================
        // INSTANCE TRACKING
        // ================================

        // Simple window tracking using WeakReference to avoid memory leaks
        private static System.WeakReference _proxySettingsWindowRef = new System.WeakReference(null);
        /// <summary>
        /// A WeakReference does not keep a closed dialog alive. Target becomes null once the window
        /// is collected.
        /// </summary>
        private static System.WeakReference _noConnectionWindowRef = new System.WeakReference(null);

        // Thread safety
        private static readonly object _lock = new object();
    }
}
