using System.Diagnostics;
using System.Threading;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Omsi service of the application service.
    /// </summary>
    internal class OmsiService : Service
    {
        private static OmsiService omsiService;

        /// <summary>
        /// Prevents a default instance of the <see cref="OmsiService" /> class from being created.
        /// </summary>
        private OmsiService()
        {
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns>The service instance.</returns>
        public static OmsiService Instance
        {
            get
            {
                // The instance is created on first use, and later calls return the same one.
                return omsiService ?? (omsiService = new OmsiService());
            }
        }

        /// <summary>
        /// Starts the omsi service.
        /// </summary>
        /// <param name="mainServiceObject">The main service object.</param>
        protected override void Init(IMainService mainServiceObject)
        {
            Trace.TraceInformation("Omsi Service started");
        }

        /// <summary>
        /// Runs the omsi service until it is stopped.
        /// </summary>
        protected override void DoWork()
        {
            // The flag is polled every 100 ms, so the loop ends well within the one second Stop
            // waits.
            while (IsRunning)
            {
                Thread.Sleep(100);
            }

            // The host tests look for this exact text after the quit command.
            Trace.TraceInformation("Omsi Service stopped");
        }
    }
}
