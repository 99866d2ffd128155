using System.Diagnostics;
using System.Threading;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Connectivity service of the application service.
    /// </summary>
    internal class ConnectivityService : Service
    {
        /// <summary>
        /// Statics are per domain, so each host domain has its own instance.
        /// </summary>
        private static ConnectivityService connectivityService;

        /// <summary>
        /// Prevents a default instance of the <see cref="ConnectivityService" /> class from being created.
        /// </summary>
        private ConnectivityService()
        {
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns>The service instance.</returns>
        public static ConnectivityService Instance
        {
            get
            {
                // The instance is created on first use, and later calls return the same one.
                return connectivityService ?? (connectivityService = new ConnectivityService());
            }
        }

        /// <summary>
        /// Starts the connectivity service.
        /// </summary>
        /// <param name="mainServiceObject">The main service object.</param>
        protected override void Init(IMainService mainServiceObject)
        {
            Trace.TraceInformation("Connectivity Service started");
        }

        /// <summary>
        /// Runs the connectivity service until it is stopped.
        /// </summary>
        protected override void DoWork()
        {
            // The flag is polled every 100 ms, so the loop ends well within the one second Stop
            // waits.
            while (IsRunning)
            {
                Thread.Sleep(100);
            }

            // This is written only once the loop ends, after IsRunning is set to false.
            Trace.TraceInformation("Connectivity Service stopped");
        }
    }
}
