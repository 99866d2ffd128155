using System;
using System.Threading;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Base class of the services started by the service host.
    /// </summary>
    internal abstract class Service : IDisposable
    {
        /// <summary>
        /// Volatile, so the work thread sees the false written by Stop rather than a cached value.
        /// </summary>
        private volatile bool isRunning;
        private Thread workThread;

        /// <summary>
        /// Gets or sets a value indicating whether the service work loop is running.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the service is running; otherwise, <c>false</c>.
        /// </value>
        protected bool IsRunning
        {
            get
            {
                return isRunning;
            }
            set
            {
                isRunning = value;
            }
        }

        /// <summary>
        /// Starts the service with the specified object and runs its work on a background thread.
        /// </summary>
        /// <param name="mainServiceObject">The main service object.</param>
        public void Start(IMainService mainServiceObject)
        {
            // Init runs on the caller's thread. If it throws, no work thread is started and
            // IsRunning stays false.
            Init(mainServiceObject);

            // This is set before the thread starts, so DoWork does not see false and leave its
            // loop at once.
            IsRunning = true;
            // As a background thread, a work loop that is still running does not keep the process
            // alive.
            workThread = new Thread(DoWork)
                             {
                                 IsBackground = true
                             };

            workThread.Start();
        }

        /// <summary>
        /// Stops the service work loop and gives it a second to end.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;

            // If Start was never called, there is no thread to join.
            if (workThread != null)
            {
                // Join returns after a second even if DoWork has not ended yet.
                workThread.Join(1000);
            }
        }

        /// <summary>
        /// Disposes the service.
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
        }

        /// <summary>
        /// Starts the service with the specified object.
        /// </summary>
        /// <param name="mainServiceObject">The main service object.</param>
        protected abstract void Init(IMainService mainServiceObject);

        /// <summary>
        /// Runs the service work loop.
        /// </summary>
        protected abstract void DoWork();
    }
}
