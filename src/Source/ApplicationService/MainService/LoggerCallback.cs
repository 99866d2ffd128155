namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Receives a trace message of the application service for a client process.
    /// </summary>
    /// <param name="clientProcessId">The client process ID.</param>
    /// <param name="text">The text.</param>
    public delegate void LoggerCallback(int clientProcessId, string text);
}
