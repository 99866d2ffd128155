using System;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace Nokia.ApplicationService
{
    /// <summary>
    /// Application service server application.
    /// </summary>
    static class ApplicationServiceServer
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        /// <param name="args">The args.</param>
        [MTAThread]
        internal static void Main(string[] args)
        {
            // SetUnhandledExceptionMode must run before any form or control is created, or it
            // throws InvalidOperationException. Only these first lines may precede it.
            Application.ThreadException += ApplicationThreadException;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // This handler only gets notice of an unhandled exception. It cannot keep the process
            // from ending.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            ServiceHost serviceHost = null;
            
            try
            {
                // The host is built before the arguments are parsed, so the finally block disposes
                // it even when parsing throws.
                serviceHost = new ServiceHost();

                var command = ServiceHost.ParseLineParameters(args);

                serviceHost.Run(command);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                // Rethrowing keeps the original stack trace and still fails the process. The
                // finally block runs first.
                throw;
            }
            finally
            {
                if (serviceHost != null)
                {
                    serviceHost.Dispose();
                }
            }

            // This is reached only when Run returns normally.
            Trace.TraceInformation("Main Exit.");
        }

        /// <summary>
        /// Currents the domain unhandled exception.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.UnhandledExceptionEventArgs"/> instance containing the event data.</param>
        static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Applications the thread exception.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Threading.ThreadExceptionEventArgs"/> instance containing the event data.</param>
        static void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
        }
    }
}
