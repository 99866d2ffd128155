using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Nokia.ApplicationService.Services;

namespace Nokia.ApplicationService.Tests
{
    /// <summary>
    /// Runs the application service host in an AppDomain of its own, with its own statics, as a process of its own would.
    /// </summary>
    internal sealed class HostDomain : IDisposable
    {
        private readonly AppDomain domain;

        /// <summary>
        /// Initializes a new instance of the <see cref="HostDomain"/> class and starts the host with no argument.
        /// </summary>
        public HostDomain()
        {
            // The host's domain loads assemblies from the test's own base directory, but it keeps
            // statics of its own, such as the locator port and the service instances.
            domain = AppDomain.CreateDomain("ApplicationService host", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            // HostRunner is a MarshalByRefObject, so Runner is a proxy, and every call on it runs
            // inside the host's domain.
            Runner = (HostRunner)domain.CreateInstanceAndUnwrap(typeof(HostRunner).Assembly.FullName, typeof(HostRunner).FullName);
            Runner.Start();
        }

        /// <summary>
        /// Gets the runner inside the host's domain.
        /// </summary>
        public HostRunner Runner { get; private set; }

        /// <summary>
        /// Quits the host if it still runs, and unloads its domain so that its port is freed.
        /// </summary>
        public void Dispose()
        {
            // A zero timeout only checks whether Main has already returned, without waiting.
            if (!Runner.WaitForExit(0))
            {
                MainService.QuitServices();
                // Main gets up to ten seconds to return, and the domain is unloaded either way.
                Runner.WaitForExit(10000);
            }

            // Unloading ends the threads still running in the domain, which frees the host's port
            // for the next test.
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// Runs the host's Main on a thread of the host's domain and records its traces.
    /// </summary>
    public class HostRunner : MarshalByRefObject
    {
        private readonly StringWriter traces = new StringWriter();
        private readonly TextWriter tracesWriter;
        private Thread mainThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="HostRunner"/> class.
        /// </summary>
        public HostRunner()
        {
            // The synchronized writer locks itself while it writes.
            tracesWriter = TextWriter.Synchronized(traces);
        }

        /// <summary>
        /// Gets the traces written so far.
        /// </summary>
        public string Traces
        {
            // Taking the same lock keeps a read from cutting into a write that is in progress.
            get { lock (tracesWriter) { return traces.ToString(); } }
        }

        /// <summary>
        /// Gets the port that the host set in its locator.
        /// </summary>
        public int LocatorPort
        {
            // This is read in the host's domain, so it returns the port the host set, not this
            // domain's copy.
            get { return ApplicationServiceLocator.Port; }
        }

        /// <summary>
        /// Starts Main with no argument.
        /// </summary>
        public void Start()
        {
            // Trace.Listeners is per domain, so this listener records only traces written in the
            // host's domain.
            Trace.Listeners.Add(new TextWriterTraceListener(tracesWriter));
            // Start returns at once. An empty argument array means no command, so Main starts the
            // host.
            mainThread = new Thread(() => ApplicationServiceServer.Main(new string[0]));
            mainThread.Start();
        }

        /// <summary>
        /// Waits for Main to return.
        /// </summary>
        /// <param name="milliseconds">The time to wait.</param>
        /// <returns><c>true</c> if Main returned.</returns>
        public bool WaitForExit(int milliseconds)
        {
            return mainThread.Join(milliseconds);
        }
    }
}
