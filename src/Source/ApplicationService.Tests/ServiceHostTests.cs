/*
 * Starts the application service host in an AppDomain of its own through HostDomain, then acts as
 * a remoting client of IMainService at a fixed HTTP URL. Each test runs StartHost, which waits for
 * the host's named start event, then Connect, which gets a proxy for the service. Each test
 * asserts on the service's answers, the host's recorded traces, or whether the host's Main has
 * returned. The using blocks dispose each HostDomain, which quits the host and unloads its domain.
 * Every test relies on the same fixed port and event names, so only one host can run at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Threading.Tasks;
using Nokia.ApplicationService.Services;
using Xunit;

namespace Nokia.ApplicationService.Tests
{
    /// <summary>
    /// Tests of the application service host as its clients reach it over HTTP remoting.
    /// </summary>
    public class ServiceHostTests
    {
        /// <summary>
        /// The host is expected to serve IMainService on port 2222 under its full type name; the
        /// LocatorPort and ServicePort asserts check the same number.
        /// </summary>
        private const string ServiceUrl = "http://localhost:2222/Nokia.ApplicationService.Services.IMainService";

        /// <summary>
        /// The test process stays alive for every test, so its ID stands for a living client,
        /// unlike the exited processes used in the polling tests.
        /// </summary>
        private static readonly int ClientProcessId = Process.GetCurrentProcess().Id;

        static ServiceHostTests()
        {
            var serverProvider = new SoapServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            // Port 0 lets the channel listen on any free port, so the host can call back into this
            // domain, for example to raise TraceFired, without clashing with 2222. The Full filter
            // level lets delegates and object references be deserialized.
            ChannelServices.RegisterChannel(new HttpChannel(new Hashtable { { "port", 0 } }, new SoapClientFormatterSinkProvider(), serverProvider), false);
        }

        [Fact]
        public void StartServesMainServiceAndStartsEveryService()
        {
            using (var host = StartHost())
            {
                Assert.Equal(2222, host.Runner.LocatorPort);
                Assert.Equal(0, Connect().RefCount);
                foreach (var service in new[] { "Main", "Connectivity", "Omsi" })
                {
                    Assert.Contains(service + " Service started", host.Runner.Traces);
                }
            }
        }

        [Fact]
        public void QuitCommandStopsRunningHost()
        {
            using (var host = StartHost())
            {
                // This second Main call runs in the test domain with "quit", and the test expects
                // it to stop the host running in the other domain.
                ApplicationServiceServer.Main(new[] { "quit" });

                Assert.True(host.Runner.WaitForExit(10000));
                Assert.Contains("Omsi Service stopped", host.Runner.Traces);
                Assert.Contains("ServiceHost: Services stopped.", host.Runner.Traces);
            }
        }

        [Fact]
        public void AddRefCountsClientsUntilShutdownIsRequested()
        {
            using (StartHost())
            {
                var service = Connect();
                Assert.Equal(1, service.AddRef(ClientProcessId));
                Assert.Equal(2, service.AddRef(ClientProcessId));

                service.Release(ClientProcessId);
                service.Release(ClientProcessId);

                // After two AddRefs and two Releases the count is back to 0, and the test expects
                // that to request shutdown, so a further AddRef throws.
                Assert.Throws<ShutdownRequestedException>(() => service.AddRef(ClientProcessId));
            }
        }

        [Fact]
        public void ReleaseOfLastClientQuitsHostOnceStartedUp()
        {
            using (var host = StartHost())
            {
                var service = Connect();
                service.AddRef(ClientProcessId);

                Assert.Equal(0, service.Release(ClientProcessId));
                // A Release at a count of 0 is expected to stay at 0 rather than go negative.
                Assert.Equal(0, service.Release(ClientProcessId));
                Assert.True(service.ShutdownRequested);
                // The host is not expected to quit while its start-up event is unset, even with
                // shutdown requested.
                Assert.False(host.Runner.WaitForExit(500));

                SetStartUpEvent();
                Assert.True(host.Runner.WaitForExit(10000));
            }
        }

        [Fact]
        public void QueriesAnswerCountPortsAndShutdownState()
        {
            using (StartHost())
            {
                var service = Connect();
                service.AddRef(ClientProcessId);

                Assert.Equal(1, service.RefCount);
                Assert.Equal("2222", service.ServicePort);
                // Each NextFreePort call is expected to hand out the next port after the previous
                // one: 2223, then 2224.
                Assert.Equal("2223", service.NextFreePort());
                Assert.Equal("2224", service.NextFreePort());
                Assert.False(service.ShutdownRequested);
            }
        }

        [Fact]
        public void TraceFiredForwardsHostTracesToClient()
        {
            using (StartHost())
            {
                var service = Connect();
                var sink = new TraceSink();
                service.TraceFired += sink.OnTraceFired;

                service.AddRef(ClientProcessId);

                // The sink prefixes each text with the client ID it was given, so this checks that
                // AddRef fires a trace naming the calling process.
                Assert.Contains(sink.Traces, text => text.StartsWith(ClientProcessId + ": Executing Assembly Full Name: ApplicationService,"));
            }
        }

        [Fact]
        public void PollingQuitsHostWhenNoClientIsAlive()
        {
            // The process ends at once, so its ID stands for a client that is no longer alive.
            var exited = Process.Start("true");
            exited.WaitForExit();

            using (var host = StartHost())
            {
                Connect().AddRef(exited.Id);
                SetStartUpEvent();

                Assert.True(host.Runner.WaitForExit(10000));
                Assert.Contains("PollClients, no more clients found", host.Runner.Traces);
            }
        }

        [Fact]
        public void PollingGoesOnWhileClientsAttachAndRelease()
        {
            var exitedIds = new List<int>();
            for (var i = 0; i < 9; i++)
            {
                var exited = Process.Start("true");
                exited.WaitForExit();
                exitedIds.Add(exited.Id);
            }

            // Let the clients' calls reach the host at the same time.
            ServicePointManager.DefaultConnectionLimit = 16;
            // More connections and pool threads let the eight parallel loops below reach the host
            // together instead of queuing.
            ThreadPool.SetMinThreads(32, 32);

            using (var host = StartHost())
            {
                var service = Connect();
                service.TraceFired += new TraceSink().OnTraceFired;
                service.AddRef(exitedIds[0]);
                service.AddRef(ClientProcessId);

                var attaching = Stopwatch.StartNew();
                // Each of the eight other exited IDs adds and releases in a loop for 2.5 seconds,
                // so their references always balance out.
                Parallel.ForEach(exitedIds.Skip(1), id =>
                {
                    while (attaching.ElapsedMilliseconds < 2500)
                    {
                        service.AddRef(id);
                        service.Release(id);
                    }
                });

                // Only the references of exitedIds[0] and the test process should remain, and the
                // host must still be running.
                Assert.Equal(2, service.RefCount);
                Assert.False(host.Runner.WaitForExit(0));
            }
        }

        [Fact]
        public void ParseLineParametersQuitsOnlyOnQuitAsFirstArgument()
        {
            Assert.Equal(CommandLineCommand.Quit, ServiceHost.ParseLineParameters(new[] { "quit", "now" }));
            Assert.Equal(CommandLineCommand.None, ServiceHost.ParseLineParameters(new[] { "now", "quit" }));
            Assert.Equal(CommandLineCommand.None, ServiceHost.ParseLineParameters(new string[0]));
        }

        private static HostDomain StartHost()
        {
            // The manual-reset event is created before the host starts, so the signal the test
            // expects from the host stays set until WaitOne sees it.
            using (var started = new EventWaitHandle(false, EventResetMode.ManualReset, "ApplicationService_start"))
            {
                var host = new HostDomain();
                Assert.True(started.WaitOne(10000));
                return host;
            }
        }

        private static IMainService Connect()
        {
            // GetObject only builds a proxy; the first member call makes the network round trip.
            return (IMainService)Activator.GetObject(typeof(IMainService), ServiceUrl);
        }

        private static void SetStartUpEvent()
        {
            // An auto-reset event wakes a single waiter and then resets itself.
            using (var startUp = new EventWaitHandle(false, EventResetMode.AutoReset, "ApplicationService_startUpEvent"))
            {
                startUp.Set();
            }
        }

        /// <summary>
        /// Client side receiver of the host's traces.
        /// </summary>
        public class TraceSink : MarshalByRefObject
        {
            private readonly List<string> traces = new List<string>();

            /// <summary>
            /// Gets the traces received so far.
            /// </summary>
            public string[] Traces
            {
                // Returns a copy, because remoting threads may add traces while a test reads them.
                get { lock (traces) { return traces.ToArray(); } }
            }

            /// <summary>
            /// Receives a trace of the host.
            /// </summary>
            /// <param name="clientProcessId">The client process ID.</param>
            /// <param name="text">The text.</param>
            public void OnTraceFired(int clientProcessId, string text)
            {
                lock (traces)
                {
                    traces.Add(clientProcessId + ": " + text);
                }
            }
        }
    }
}
