using System;
using System.Diagnostics;
using System.Threading;
using Nokia.ApplicationService.Services;

namespace Nokia.ApplicationService
{
    /// <summary>
    /// A class containing the different service implementations
    /// </summary>
    internal class ServiceHost : IDisposable
    {
        /// <summary>
        /// This is a named manual-reset event. Once set, it stays signalled for every process that
        /// waits on it, not just one.
        /// </summary>
        private static readonly EventWaitHandle StartServicesEventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, "ApplicationService_start");

        /// <summary>
        /// Parses the line parameters from the application
        /// </summary>
        /// <param name="args">the line parameters</param>
        /// <returns>The command to run</returns>
        public static CommandLineCommand ParseLineParameters(string[] args)
        {
            // Only an exact, lowercase "quit" as the first argument is recognised. Any other
            // argument runs the service. A null array throws.
            if (args.GetLength(0) > 0 && args[0] == "quit")
            {
                return CommandLineCommand.Quit;
            }
            else
            {
                return CommandLineCommand.None;
            }
        }

        /// <summary>
        /// Runs the specific command in the service host.
        /// </summary>
        /// <param name="command">The command to run</param>
        public void Run(CommandLineCommand command)
        {
            switch (command)
            {
                case CommandLineCommand.Quit:
                    // This signals the running instance through the shared named event and
                    // returns. This process starts no services.
                    MainService.QuitServices();
                    break;
                case CommandLineCommand.None:
                    try
                    {
                        Trace.TraceInformation("ServiceHost: Starting services.");

                        var mainServiceObject = new MainServiceFunctions();
                        // Services start in this order and are stopped in reverse order in the
                        // finally block.
                        MainService.Instance.Start(mainServiceObject);
                        ConnectivityService.Instance.Start(mainServiceObject);
                        OmsiService.Instance.Start(mainServiceObject);

                        // The event is set only after all three Start calls return, so waiting
                        // processes see every service as started.
                        StartServicesEventWaitHandle.Set();

                        Trace.TraceInformation("ServiceHost: Services started.");

                        // This blocks until MainService.DoWork ends or another process runs with
                        // "quit".
                        MainService.WaitToQuit();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError(ex.ToString());
                    }
                    finally
                    {
                        Trace.TraceInformation("ServiceHost: Stopping services.");
                        
                        // This runs even if a Start call threw, so services that never started are
                        // still stopped and disposed.
                        OmsiService.Instance.Stop();
                        OmsiService.Instance.Dispose();

                        ConnectivityService.Instance.Stop();
                        ConnectivityService.Instance.Dispose();
                        
                        MainService.Instance.Stop();
                        MainService.Instance.Dispose();
                        
                        Trace.TraceInformation("ServiceHost: Services stopped.");
                    }
                    break;
                default:
                    // This is reached only for values cast to the enum outside None and Quit.
                    throw new ArgumentOutOfRangeException("command", "illegal enum value");
            }
        }

        /// <summary>
        /// Disposes the <see cref="ServiceHost"/> class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; 
        /// <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (StartServicesEventWaitHandle != null)
                {
                    // This closes only this process's handle. The named event lives on while other
                    // processes hold it.
                    StartServicesEventWaitHandle.Close();
                }
            }
        }
    }
}
