namespace Nokia.ApplicationService
{
    /// <summary>
    /// Locates the application service for its clients.
    /// </summary>
    public static class ApplicationServiceLocator
    {
        /// <summary>
        /// Gets or sets the port the application service is hosted on.
        /// </summary>
        /// <value>The service port.</value>
        public static int Port { get; set; }
    }
}
