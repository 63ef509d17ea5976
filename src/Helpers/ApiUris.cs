namespace ProxyFramework.Helpers
{
    /// <summary>
    /// Provides URI routing for Connect update operations.
    /// </summary>
    public static class ApiUris
    {
        /// <summary>
        /// Gets the update server URI.
        /// </summary>
        /// <returns>The production update server URI.</returns>
        public static string GetUpdateServerUri()
        {
            // Always use production servers
            return "https://update-server.example";
        }
    }

}
