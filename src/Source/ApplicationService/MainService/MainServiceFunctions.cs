using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Security;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Containing service functions called remotely
    /// </summary>
    public class MainServiceFunctions : MarshalByRefObject, IMainService
    {
        /// <summary>
        /// The backing event is static, so subscriptions made through any instance or proxy reach
        /// the static FireTrace.
        /// </summary>
        private static event LoggerCallback traceFired;

        /// <summary>
        /// Occurs when a trace message is fired.
        /// </summary>
        public event LoggerCallback TraceFired
        {
            // The accessors forward to the static event so remote subscribers are shared across
            // all instances.
            add
            {
                traceFired += value;
            }
            remove
            {
                traceFired -= value;
            }
        }

        /// <summary>
        /// Returns the port the service is running on.
        /// </summary>
        /// <value>The service port.</value>
        public string ServicePort
        {
            get
            {
                return MainService.Instance.ServicePort;
            }
        }

        /// <summary>
        /// Gets the number of references to the NAS.
        /// </summary>
        /// <value>The ref count.</value>
        public int RefCount
        {
            get
            {
                return MainService.Instance.ReferenceCount;
            }
        }

        /// <summary>
        /// Adds the ref.
        /// </summary>
        /// <param name="processId">The process id.</param>
        /// <returns>
        /// Returns the number of references to the NAS.
        /// </returns>
        public int AddRef(int processId)
        {
            // All remote calls share the single MainService instance.
            return MainService.Instance.AddRef(processId);    
        }

        /// <summary>
        /// Releases the NAS.
        /// </summary>
        /// <param name="processId">The process id.</param>
        /// <returns>
        /// Returns the remaining amount of references to the NAS.
        /// </returns>
        public int Release(int processId)
        {
            return MainService.Instance.Release(processId);    
        }

        /// <summary>
        /// Returns the service instance hosted port number.
        /// </summary>
        /// <returns>port number</returns>
        public string NextFreePort()
        {
            // This advances the same counter that gave the service its own port, so each call
            // returns a new value.
            return MainService.Instance.GetNextFreePort();
        }

        /// <summary>
        /// Fires the trace.
        /// </summary>
        /// <param name="clientProcessId">The process id.</param>
        /// <param name="text">The text.</param>
        public static void FireTrace(int clientProcessId, string text)
        {
            if (traceFired != null)
            {
                // Each subscriber is invoked on its own, so one that fails or has gone away does
                // not stop delivery to the rest.
                foreach (LoggerCallback tracer in traceFired.GetInvocationList())
                {
                    try
                    {
                        // Accessing process is neccessery to check that process has existed or it is in exit
                        // without this check Remoting Exception might cause handler be under switch of source
                        Process.GetProcessById(clientProcessId);

                        // Bacause there could be many clients active at the same time,
                        // client check is left to tracer method in application server.
                        tracer.Invoke(clientProcessId, text);
                    }
                    catch(Exception exception)
                    {
                        // The error goes only to listeners that are not
                        // ApplicationServiceTraceListener. Writing to those would call FireTrace
                        // again and could recurse.
                        foreach (TraceListener dummyTracer in Trace.Listeners)
                        {
                            if (!(dummyTracer is ApplicationServiceTraceListener))
                            {
                                dummyTracer.WriteLine(exception.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a shutdown has been requested.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if shutdown requested; otherwise, <c>false</c>.
        /// </value>
        public bool ShutdownRequested { get { return MainService.Instance.ShutdownRequested; } }        
    }
}
