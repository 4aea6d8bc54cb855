/*
 * Exercises the service host by starting and stopping it directly, reading the messages it writes
 * to the "MyLog" event log and probing the configured address over HTTP. Each test first counts
 * the existing log entries, then waits for new ones ending in a known message, so entries left by
 * earlier tests are skipped. The static constructor sets where Mono keeps the event log before any
 * test reads it. A refused request after a stop or a failure shows that no server is left
 * listening.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VALNEVIK.AccountRight.API.WindowsServiceHost.Tests
{
    // One class, so that the tests sharing the settings, the event log and the server run in turn.
    public class HuxleyApiServiceTests
    {
        /// <summary>
        /// Exposes the protected lifecycle methods and records when OnStop runs, whether the test
        /// calls it or the service stops itself.
        /// </summary>
        private class ControlledService : HuxleyApiService
        {
            private readonly ManualResetEventSlim stopped = new ManualResetEventSlim();

            public void CallOnStart()
            {
                OnStart(new string[0]);
            }

            public void CallOnStop()
            {
                OnStop();
            }

            /// <summary>
            /// The event is set only after the base stop returns, so StoppedItself returning true
            /// means the whole stop ran.
            /// </summary>
            protected override void OnStop()
            {
                base.OnStop();
                stopped.Set();
            }

            /// <summary>
            /// Waits up to ten seconds; false means the service did not stop within that time.
            /// </summary>
            public bool StoppedItself()
            {
                return stopped.Wait(TimeSpan.FromSeconds(10));
            }
        }

        private static readonly string Address = ConfigurationManager.AppSettings["InstallationAddress"];

        static HuxleyApiServiceTests()
        {
            // Mono writes the event log as files only when told where.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE",
                "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }

        /// <summary>
        /// Reads every entry on each call, oldest first, so callers skip the count they saw before
        /// acting.
        /// </summary>
        private static string[] Log()
        {
            return new EventLog("MyLog").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }

        // The service starts on a worker task: wait for the entry that ends it.
        private static string[] LogUntil(int seen, string last)
        {
            // Polls at most 100 times at 100 ms, about ten seconds, then returns whatever new
            // entries exist, so a timeout surfaces as a failed assertion on the log rather than an
            // exception.
            for (var i = 0; i < 100 && !Log().Skip(seen).Any(m => m.StartsWith(last)); i++)
            {
                Thread.Sleep(100);
            }
            return Log().Skip(seen).ToArray();
        }

        private static async Task AssertRefused()
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                await Assert.ThrowsAnyAsync<Exception>(() => client.GetAsync(Address));
            }
        }

        [Fact]
        public async Task StartServesTheApiAndStopClosesIt()
        {
            var service = new ControlledService();
            var seen = Log().Length;
            service.CallOnStart();

            var log = LogUntil(seen, "Service Started @ " + Address);
            // The starting message ends in a space, so the expected text must keep it.
            Assert.Equal(new[] { "Starting Server @ " + Address + " ", "Service Started @ " + Address }, log);
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                // A 404 naming the controller shows the API pipeline answered; with nothing
                // listening the request would throw instead.
                var answer = await client.GetAsync(Address + "values");
                Assert.Equal(HttpStatusCode.NotFound, answer.StatusCode);
                Assert.Contains("controller named 'values'", await answer.Content.ReadAsStringAsync());
            }

            service.CallOnStop();
            await AssertRefused();
        }

        [Fact]
        public void AFailureToOpenIsLoggedAndStopsTheService()
        {
            // Holding the port on loopback makes opening the server fail with a SocketException.
            var taken = new TcpListener(IPAddress.Loopback, new Uri(Address).Port);
            taken.Start();
            try
            {
                var service = new ControlledService();
                var seen = Log().Length;
                service.CallOnStart();

                var log = LogUntil(seen, "Exception Occurred");
                Assert.Equal(2, log.Length);
                Assert.Equal("Starting Server @ " + Address + " ", log[0]);
                Assert.StartsWith("Exception Occurred System.Net.Sockets.SocketException", log[1]);
                // The service must stop on its own after the failure, without CallOnStop.
                Assert.True(service.StoppedItself());
            }
            finally
            {
                // Releases the port even when an assertion fails, so later tests can bind it.
                taken.Stop();
            }
        }

        [Fact]
        public async Task EmptyAddressIsLoggedAndStartsNoServer()
        {
            // Mono reads the settings once a domain, so the empty address gets a domain of its own.
            var configurationFile = Path.GetTempFileName();
            File.WriteAllText(configurationFile,
                File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace(Address, ""));
            var domain = AppDomain.CreateDomain("EmptyAddress", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = configurationFile
            });
            try
            {
                // The instance lives in the new domain and is reached through a proxy, so its
                // calls read the emptied settings.
                var service = (ControlledService)domain.CreateInstanceAndUnwrap(
                    typeof(ControlledService).Assembly.FullName, typeof(ControlledService).FullName);
                var seen = Log().Length;
                service.CallOnStart();

                var log = LogUntil(seen, "Exception Occurred");
                Assert.Equal(2, log.Length);
                Assert.Equal("Installation Address can not be empty", log[0]);
                Assert.StartsWith("Exception Occurred System.Configuration.ConfigurationErrorsException: Installation Address can not be empty", log[1]);
                // The stack trace shows the exception was raised from the service type.
                Assert.Contains("at " + typeof(HuxleyApiService).FullName, log[1]);
                await AssertRefused();
                Assert.True(service.StoppedItself());
            }
            finally
            {
                // The domain is unloaded before the settings file it reads is deleted.
                AppDomain.Unload(domain);
                File.Delete(configurationFile);
            }
        }
    }
}
