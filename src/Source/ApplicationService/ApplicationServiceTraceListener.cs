using System.Diagnostics;
using Nokia.ApplicationService.Services;

namespace Nokia.ApplicationService
{
    /// <summary>
    /// Class containing service tracelistener
    /// </summary>
    internal class ApplicationServiceTraceListener : TraceListener
    {
        /// <summary>
        /// Gets the Client process ID.
        /// </summary>
        /// <value>The Client process ID.</value>
        public int ClientProcessId { get; private set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationServiceTraceListener"/> class.
        /// </summary>
        /// <param name="clientProcessId">The client process ID.</param>
        public ApplicationServiceTraceListener(int clientProcessId) 
            : base(clientProcessId.ToString())
        {
            // The listener's name is this id as a string. MainService finds it with
            // Trace.Listeners[id] and removes it by that same name, so the two must stay in step.
            ClientProcessId = clientProcessId;
        }

        /// <summary>
        /// Writes the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void Write(string message)
        {
            // Write and WriteLine forward the same text and add no newline, so each call becomes
            // one trace message for this client.
            MainServiceFunctions.FireTrace(ClientProcessId, message);
        }

        /// <summary>
        /// Writes the line.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void WriteLine(string message)
        {
            MainServiceFunctions.FireTrace(ClientProcessId, message);
        }

        /// <summary>
        /// Debug information
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="args">The args.</param>
        public void TraceInformation(string message, params object[] args)
        {
            // Braces in the message are format items. Literal braces must be doubled, and a
            // placeholder with no matching argument throws FormatException.
            MainServiceFunctions.FireTrace(ClientProcessId, string.Format(message, args));
        }
    }
}
