namespace Nokia.ApplicationService
{    
    /// <summary>
    /// Command that are supported by this application service
    /// </summary>
    internal enum CommandLineCommand
    {
        /// <summary>
        /// Runs the service
        /// </summary>
        None,

        /// <summary>
        /// Quits the service
        /// </summary>
        Quit
    }
}
