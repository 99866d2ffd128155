using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using System.Security;
using System.Security.Principal;
using System.Threading;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Service responsible for main application service functionality (start and stop) and client attachment.
    /// </summary>
    internal class MainService : Service
    {
        /// <summary>
        /// This is a named, system-wide event. A separate process started with "quit" opens the
        /// same name and signals it. AutoReset means one Set releases a single waiter.
        /// </summary>
        private static readonly EventWaitHandle QuitServicesEventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "SharedApplicationService_quit");

        private volatile int referenceCount;
        private volatile bool shutdownRequested;
        private static MainService mainService;

        private static List<int> clientprocessIdList;
        /// <summary>
        /// The port counter is shared by every caller. The constructor takes "2222", and each later
        /// GetNextFreePort call returns the next value: "2223", then "2224".
        /// </summary>
        private static int freePortCounter = 2222;
        private static bool isClientPollStarted;
        private bool disposed;
        private string servicePort;
        private object sync = new object();

        /// <summary>
        /// Prevents a default instance of the <see cref="MainService" /> class from being created.
        /// </summary>
        private MainService()
        {
            isClientPollStarted = false;
            clientprocessIdList = new List<int>();
            servicePort = GetNextFreePort();
            referenceCount = 0;
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns>The service instance.</returns>
        public static MainService Instance
        {
            get
            {
                // The instance is created on first access, and the constructor reserves the first
                // port.
                return mainService ?? (mainService = new MainService());
            }
        }

        /// <summary>
        /// Gets the number of references made to this service.
        /// </summary>
        /// <value>The reference count.</value>
        public int ReferenceCount
        {
            get
            {
                lock (sync)
                {
                    return referenceCount;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a shutdown has been requested.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if shutdown requested; otherwise, <c>false</c>.
        /// </value>
        public bool ShutdownRequested
        {
            get
            {
                lock (sync)
                {
                    return shutdownRequested;
                }
            }
        }

        /// <summary>
        /// Gets the service port.
        /// </summary>
        /// <value>The service port.</value>
        public string ServicePort
        {
            get
            {
                return servicePort;
            }
        }

        /// <summary>
        /// Ends this application service.
        /// </summary>
        public static void QuitServices()
        {
            try
            {
                QuitServicesEventWaitHandle.Set();
            }
            catch (ObjectDisposedException ode)
            {
                Trace.TraceError("MainService.QuitService catched exception: {0}", ode.ToString());
            }
        }

        /// <summary>
        /// Waits to quit application service.
        /// </summary>
        public static void WaitToQuit()
        {
            QuitServicesEventWaitHandle.WaitOne();
        }

        /// <summary>
        /// Increments the number of reference with one
        /// </summary>
        /// <param name="processId">The process id of the client process</param>
        /// <returns>
        /// Returns the current number of references to this application instance
        /// </returns>
        public int AddRef(int processId)
        {
            // This lock guards both the id list and the per-client listener. A repeated process id
            // adds no second listener, but it still raises referenceCount below.
            lock (clientprocessIdList)
            {
                if (!clientprocessIdList.Contains(processId))
                {
                    // The listener must be added before TraceSystemInformation, which looks it up
                    // by name.
                    Trace.Listeners.Add(new ApplicationServiceTraceListener(processId));

                    clientprocessIdList.Add(processId);

                    // The poll thread sets isClientPollStarted itself when it begins.
                    if (!isClientPollStarted)
                    {
                        var poll = new Thread(PollClients)
                                       {
                                           IsBackground = true
                                       };

                        poll.Start();
                    }

                    TraceSystemInformation(processId.ToString());
                }
            }

            lock (sync)
            {
                // Once shutdown is requested, new references are rejected. The id and listener
                // added above stay registered.
                if (shutdownRequested)
                {
                    throw new ShutdownRequestedException();
                }

                referenceCount++;

                return referenceCount;
            }
        }

        /// <summary>
        /// Decrements the number of reference with one
        /// </summary>
        /// <param name="processId">The process id of the client process</param>
        /// <returns>
        /// Returns the current number of references to this application instance
        /// </returns>
        public int Release(int processId)
        {
            lock (clientprocessIdList)
            {
                if (clientprocessIdList.Contains(processId))
                {
                    clientprocessIdList.Remove(processId);

                    Trace.Listeners.Remove(processId.ToString());
                }
            }

            lock (sync)
            {
                // The count never goes below zero. A Release at zero still requests shutdown.
                if (referenceCount > 0)
                {
                    referenceCount--;
                }

                // Nothing clears shutdownRequested, so the service cannot be revived after this.
                if (referenceCount < 1)
                {
                    shutdownRequested = true;
                }

                return referenceCount;
            }
        }

        /// <summary>
        /// Returns the service instance hosted port number.
        /// </summary>
        /// <returns>port number</returns>
        internal string GetNextFreePort()
        {
            // This uses post-increment: it returns the current value and then advances the counter
            // (returns "2222", counter becomes 2223).
            return (freePortCounter++).ToString();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; 
        /// <c>false</c> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (QuitServicesEventWaitHandle != null)
                    {
                        // The handle is static and named. DoWork also closes it, and QuitServices
                        // catches ObjectDisposedException for calls made after this.
                        QuitServicesEventWaitHandle.Close();
                    }
                }
                disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts the application service with the specified object.
        /// </summary>
        /// <param name="mainServiceObject">The main service object.</param>
        protected override void Init(IMainService mainServiceObject)
        {
            // Singleton mode means one MainServiceFunctions object serves every remote call. Its
            // URI is the interface's full type name.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(MainServiceFunctions), typeof(IMainService).ToString(), WellKnownObjectMode.Singleton);

            try
            {
                var serverProvider = new SoapServerFormatterSinkProvider();
                // Full filter level lets clients pass delegates and object references, such as the
                // LoggerCallback added to TraceFired. A lower level rejects them.
                serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
                
                var properties = new Hashtable { { "port", servicePort } };

                var channel = new HttpChannel(properties, null, serverProvider);
	            ChannelServices.RegisterChannel(channel, false);

               // The port is published only if channel registration succeeded. On any exception
               // caught below, it keeps its earlier value and the service still reports that it
               // started.
               ApplicationServiceLocator.Port = int.Parse(servicePort);
            }
            catch (RemotingException ex)
            {
                Trace.TraceError(ex.ToString());
            }
            catch (ArgumentNullException ex)
            {
                Trace.TraceError(ex.ToString());
            }
            catch (SecurityException ex)
            {
                Trace.TraceError(ex.ToString());
            }
            catch (NotSupportedException ex)
            {
                // filter level settings
                Trace.TraceError(ex.ToString());
            }
            catch (SocketException ex)
            {
                Trace.TraceError(ex.ToString());
            }

            Trace.TraceInformation("Main Service started");
        }

        /// <summary>
        /// Runs the main service
        /// </summary>
        protected override void DoWork()
        {
            // as a solution to ACT-3516 to keep alive at least once to be sure of connections to be alive, even if client
            // exits too quickly.
            var startupEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "ApplicationService_startUpEvent");
            // This blocks until some process signals the named startup event. Until then
            // shutdownRequested is not checked, so Release calls made earlier do not stop the
            // service.
            startupEvent.WaitOne();

            do
            {
                // Shutdown is noticed within about 100 ms of being requested.
                Thread.Sleep(100);

                lock (sync)
                {
                    if (shutdownRequested)
                    {
                        Trace.TraceInformation("MainService.DoWork, reference count zero");
                        IsRunning = false;
                        break;
                    }
                }
            }
            while (IsRunning);

            // Setting the quit event releases WaitToQuit in ServiceHost.Run, which then stops and
            // disposes every service.
            QuitServices();

            if (QuitServicesEventWaitHandle != null)
            {
                QuitServicesEventWaitHandle.Close();
            }

            Trace.TraceInformation("Main Service stopped");
        }

        /// <summary>
        /// Polls clients
        /// </summary>
        private void PollClients()
        {
            isClientPollStarted = true;
            Boolean existingClient;
            // The count is read without the lock and is used only for the change message.
            var clientCount = clientprocessIdList.Count;

            do
            {
                existingClient = false;

                Thread.Sleep(1000);

                if (clientCount != clientprocessIdList.Count)
                {
                    Trace.TraceInformation("Number of ApplicationService clients changed {0}->{1}", clientCount, clientprocessIdList.Count);
                    clientCount = clientprocessIdList.Count;
                }

                lock (clientprocessIdList)
                {
                    // The loop stops at the first id whose process still exists. Polling ends only
                    // when none exist, and an empty list (all clients released) ends it too.
                    foreach (var itemId in clientprocessIdList)
                    {
                        try
                        {
                            // This throws ArgumentException when no process has the id. If the id
                            // is reused by an unrelated process, the service stays alive.
                            Process.GetProcessById(itemId);
                            existingClient = true;
                            break;
                        }
                        catch (ArgumentException ex)
                        {
                            // Non-existing process ID caused this exception.
                            Trace.TraceWarning(ex.ToString());
                        }
                    }
                }
            }
            while (existingClient);

            Trace.TraceWarning("PollClients, no more clients found, closing the NAS");

            lock (sync)
            {
                // This also stops DoWork's loop, because it checks this flag every 100 ms.
                shutdownRequested = true;
            }

            IsRunning = false;
        }

        /// <summary>
        /// Traces the system information.
        /// </summary>
        /// <param name="processId">The process id.</param>
        private static void TraceSystemInformation(string processId)
        {
            // This depends on each listener being named with the client's process id string.
            var tracer = Trace.Listeners[processId] as ApplicationServiceTraceListener;

            if (tracer == null)
            {
                Trace.TraceError("Could not find tracer for process: {0}", processId);
                return;
            }

            tracer.TraceInformation("Executing Assembly Full Name: {0}", Assembly.GetExecutingAssembly().GetName().FullName);
            tracer.TraceInformation("OS Version: {0}", Environment.OSVersion);
            tracer.TraceInformation("Current Directory: {0}", Environment.CurrentDirectory);
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                if (identity != null)
                {
                    var principal = new WindowsPrincipal(identity);
                    bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    tracer.TraceInformation("Is admin: {0}", isAdmin.ToString());
                }
            }
            catch (SecurityException ex)
            {
                Trace.TraceError(ex.ToString());
            }
            catch (ArgumentException ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }
    }
}
