namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Service functions that clients call remotely.
    /// </summary>
    public interface IMainService
    {
        /// <summary>
        /// Occurs when a trace message is fired.
        /// </summary>
        event LoggerCallback TraceFired;

        /// <summary>
        /// Returns the port the service is running on.
        /// </summary>
        /// <value>The service port.</value>
        string ServicePort { get; }

        /// <summary>
        /// Gets the number of references to the NAS.
        /// </summary>
        /// <value>The ref count.</value>
        int RefCount { get; }

        /// <summary>
        /// Gets a value indicating whether a shutdown has been requested.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if shutdown requested; otherwise, <c>false</c>.
        /// </value>
        bool ShutdownRequested { get; }

        /// <summary>
        /// Adds the ref.
        /// </summary>
        /// <param name="processId">The process id.</param>
        /// <returns>
        /// Returns the number of references to the NAS.
        /// </returns>
        int AddRef(int processId);

        /// <summary>
        /// Releases the NAS.
        /// </summary>
        /// <param name="processId">The process id.</param>
        /// <returns>
        /// Returns the remaining amount of references to the NAS.
        /// </returns>
        int Release(int processId);

        /// <summary>
        /// Returns the next free port number.
        /// </summary>
        /// <returns>port number</returns>
        string NextFreePort();
    }
}
