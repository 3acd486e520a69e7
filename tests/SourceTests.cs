/*
 * Checks the static Source exports end to end against an in-process PresenceServer. Each test
 * starts the server and initializes Source with a callback struct whose delegates record every
 * event, error and success in concurrent queues. It then calls exports or changes server readings,
 * and polls through Wait until the recorded callbacks or the server state match. Dispose makes
 * sure the server is running, then deinitializes, so each test leaves Source uninitialized. One
 * test uses a raw TcpListener on Source.port in place of the server, so it can control how blocks
 * are split on the wire.
 */
using PresenceService;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TellaVik;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives TellaVik.Source against the presence service stand-in run in-process. Source is
    /// static and port 2007 is fixed, so these tests run one at a time (one test class).
    /// </summary>
    public class SourceTests : IDisposable
    {
        private readonly PresenceServer server = new PresenceServer();
        /// <summary>
        /// Tracks whether the server is started, so Start and Stop each run at most once and
        /// Dispose can call both without checking.
        /// </summary>
        private bool serverRunning;
        /// <summary>
        /// Passed by ref to init; its three delegates are filled in by the constructor.
        /// </summary>
        private ASI_APP_DLL_CALLBACK callbacks = new ASI_APP_DLL_CALLBACK();
        /// <summary>
        /// Filled on callback threads while the test thread reads them, so concurrent queues are
        /// used; errors and successes work the same way.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<ASI_FEATURE_TYPE, ASI_EVENT_TYPE, ASI_PAYLOAD_TYPE>> events = new ConcurrentQueue<Tuple<ASI_FEATURE_TYPE, ASI_EVENT_TYPE, ASI_PAYLOAD_TYPE>>();
        private readonly ConcurrentQueue<Tuple<ASI_FEATURE_TYPE, ASI_ERROR_STATE>> errors = new ConcurrentQueue<Tuple<ASI_FEATURE_TYPE, ASI_ERROR_STATE>>();
        private readonly ConcurrentQueue<Tuple<ASI_FEATURE_TYPE, ASI_RESPONSE_TYPE>> successes = new ConcurrentQueue<Tuple<ASI_FEATURE_TYPE, ASI_RESPONSE_TYPE>>();

        public SourceTests()
        {
            // Each delegate only records its arguments and returns true.
            callbacks.onEvent = (feature, evt, payload) => { events.Enqueue(Tuple.Create(feature, evt, payload)); return true; };
            callbacks.onError = (feature, error) => { errors.Enqueue(Tuple.Create(feature, error)); return true; };
            callbacks.onSuccess = (feature, response) => { successes.Enqueue(Tuple.Create(feature, response)); return true; };
        }

        public void Dispose()
        {
            // A stopped service would keep the receive thread reconnecting, holding the lock that
            // deinit needs.
            StartService();
            Source.LANLETRADeInitServiceInterface();
            StopService();
        }

        private void StartService()
        {
            if (!serverRunning)
            {
                server.Start();
                serverRunning = true;
            }
        }

        private void StopService()
        {
            if (serverRunning)
            {
                server.Stop();
                serverRunning = false;
            }
        }

        private void Init()
        {
            StartService();
            // Most tests call this first: the service must be up, or init fails.
            Assert.True(Source.LANLETRAInitServiceInterface(ref callbacks));
        }

        [Fact]
        public void InitReadsTheServiceStateAndFailsWithoutService()
        {
            // The server is not started yet, so init must fail and report isServiceUnavailable
            // through onError.
            Assert.False(Source.LANLETRAInitServiceInterface(ref callbacks));
            Assert.Contains(errors, e => e.Item2.isServiceUnavailable);

            Init();
            int dim;
            Assert.True(Source.LANLETRAGetDimInterval(out dim));
            // The dim interval returned must equal the server's current uiDimTime.
            Assert.Equal((int)server.State.uiDimTime, dim);
        }

        [Fact]
        public void DeinitSucceedsAndExportsThenFailAsNotReady()
        {
            Init();
            Assert.True(Source.LANLETRADeInitServiceInterface());

            // After deinit, setters fail with isSetOptionError and getters with isGetOptionsError,
            // both tagged with the FTLock feature.
            Assert.False(Source.LANLETRAEnableWAL());
            Assert.Contains(errors, e => e.Item2.isSetOptionError && e.Item1.isFTLock);
            int dim;
            Assert.False(Source.LANLETRAGetDimInterval(out dim));
            Assert.Contains(errors, e => e.Item2.isGetOptionsError && e.Item1.isFTLock);
        }

        private delegate bool Getter(out bool value);

        private void AssertReachesService(Func<bool> export, bool enabled, ASI_FEATURE_TYPE feature,
            Func<ASI_APP_SERVICE_PARAM, bool> field, Getter getter)
        {
            // Old successes are drained so that Assert.Single sees only this export's response.
            Wait.Clear(successes);
            Assert.True(export());
            // Taken right after the export returns, so the success callback must already have been
            // raised, exactly once.
            Tuple<ASI_FEATURE_TYPE, ASI_RESPONSE_TYPE> success = Assert.Single(successes);
            Assert.Equal(feature, success.Item1);
            // Exactly one flag is set: with enabled false, the expected response has
            // isDisableSuccess true and isEnableSuccess false.
            Assert.Equal(new ASI_RESPONSE_TYPE { isEnableSuccess = enabled, isDisableSuccess = !enabled }, success.Item2);
            // The server applies the change on its own, so the test polls for it.
            Wait.Until(() => field(server.State) == enabled);
            bool value;
            // A null getter skips the read-back, as for presence-aware. Otherwise, because of
            // short-circuiting, the getter must succeed before its value is compared.
            Assert.True(getter == null || getter(out value) && value == enabled);
        }

        [Fact]
        public void EnableAndDisableReachTheServiceWithTheirFeatureTag()
        {
            Init();
            // Presence-aware responses carry an empty feature tag. WAL and lock-with-monitor carry
            // FTLock, and WOA and wake-with-monitor carry FTWake.
            ASI_FEATURE_TYPE none = new ASI_FEATURE_TYPE();
            ASI_FEATURE_TYPE lockTag = new ASI_FEATURE_TYPE { isFTLock = true };
            ASI_FEATURE_TYPE wakeTag = new ASI_FEATURE_TYPE { isFTWake = true };
            AssertReachesService(Source.LANLETRAEnablePresenceAware, true, none, s => s.isPresenceAwareEnabled, null);
            AssertReachesService(Source.LANLETRADisablePresenceAware, false, none, s => s.isPresenceAwareEnabled, null);
            AssertReachesService(Source.LANLETRAEnableWAL, true, lockTag, s => s.isWALEnabled, Source.LANLETRAGetWALEnabled);
            AssertReachesService(Source.LANLETRADisableWAL, false, lockTag, s => s.isWALEnabled, Source.LANLETRAGetWALEnabled);
            AssertReachesService(Source.LANLETRAEnableWOA, true, wakeTag, s => s.isWOAEnabled, Source.LANLETRAGetWOAEnabled);
            AssertReachesService(Source.LANLETRADisableWOA, false, wakeTag, s => s.isWOAEnabled, Source.LANLETRAGetWOAEnabled);
            // True runs before false, so both branches are covered and the settings end up off.
            foreach (bool on in new[] { true, false })
            {
                AssertReachesService(() => Source.LANLETRASetEnableLockWithExternalMonitor(on), on, lockTag,
                    s => s.isWALWithExtMonitorEnabled, Source.LANLETRAGetEnableLockWithExternalMonitor);
                AssertReachesService(() => Source.LANLETRASetEnableWakeWithExternalMonitor(on), on, wakeTag,
                    s => s.isWOAWithExtMonitorEnabled, Source.LANLETRAGetEnableWakeWithExternalMonitor);
            }
        }

        [Fact]
        public void IntervalsAreClampedOnTheWireAndInTheGetters()
        {
            Init();
            int dim, lockAfterDim;
            // Out-of-range values are clamped before sending: 3 becomes 5 and 60 becomes 55, both
            // on the server and in the getters.
            Assert.True(Source.LANLETRASetDimInterval(3));
            Assert.True(Source.LANLETRASetLockAfterDimInterval(60));
            Wait.Until(() => server.State.uiDimTime == 5 && server.State.uiLockAfterDimTime == 55);
            Assert.True(Source.LANLETRAGetDimInterval(out dim));
            Assert.True(Source.LANLETRAGetLockAfterDimInterval(out lockAfterDim));
            Assert.Equal(5, dim);
            Assert.Equal(55, lockAfterDim);

            // A value inside the range, 20, goes through unchanged.
            Assert.True(Source.LANLETRASetDimInterval(20));
            Wait.Until(() => server.State.uiDimTime == 20);
            Assert.True(Source.LANLETRAGetDimInterval(out dim));
            Assert.Equal(20, dim);
        }

        private void AssertEvent(string reading, uint value, ASI_EVENT_TYPE expected, Func<ASI_PAYLOAD_TYPE, bool> payload)
        {
            // Old events are drained so that First returns the event caused by this reading.
            Wait.Clear(events);
            // Each reading name selects a field of the server's state to change.
            server.Set(reading, value);
            Wait.Until(() => !events.IsEmpty);
            Tuple<ASI_FEATURE_TYPE, ASI_EVENT_TYPE, ASI_PAYLOAD_TYPE> evt = events.First();
            Assert.Equal(expected, evt.Item2);
            Assert.True(payload(evt.Item3));
        }

        [Fact]
        public void EachChangeRaisesItsOwnEventAndSensorDataReturnsIt()
        {
            Init();
            AssertEvent("distance", 80, new ASI_EVENT_TYPE { isETPrxDistance = true }, p => p.uiDistance == 80);
            // A detected reading of 0 is reported as a proximity-distance event with isDetected
            // false.
            AssertEvent("detected", 0, new ASI_EVENT_TYPE { isETPrxDistance = true }, p => !p.isDetected);
            AssertEvent("locked", 1, new ASI_EVENT_TYPE { isETWAL = true }, p => p.isSystemLocked);
            AssertEvent("waked", 1, new ASI_EVENT_TYPE { isETWOA = true }, p => p.isSystemWaked);
            AssertEvent("monitors", 2, new ASI_EVENT_TYPE { isETExternalMonitor = true }, p => p.uiNoOfExtMonitor == 2);

            Wait.Clear(successes);
            ASI_PAYLOAD_TYPE sensor;
            // The cached payload merges the latest readings: distance 80, 2 monitors, locked and
            // woken. isDetected stays false from the earlier reading.
            Assert.True(Source.LANLETRAGetSensorData(new ASI_GSD_INP_PARAM { isExternal = true }, out sensor));
            Assert.Equal(new ASI_PAYLOAD_TYPE { uiDistance = 80, uiNoOfExtMonitor = 2, isSystemLocked = true, isSystemWaked = true }, sensor);
            Assert.Contains(successes, s => s.Item2.isGetSuccess);
        }

        [Fact]
        public void ProximityUnavailableReportsSensorConnectionErrorAndKeepsTheCache()
        {
            Init();
            // The error is set before the distance, so 90 arrives while proximity is unavailable.
            server.Set("error", (uint)ASI_SERVICE_ERROR_CODES.ERROR_PROXIMITY_UNAVAILABLE);
            server.Set("distance", 90);
            Wait.Clear(errors);
            Wait.Clear(events);
            // Queues are cleared after both sets, so the three counted errors come from repeated
            // reports of the unavailable sensor.
            Wait.Until(() => errors.Count(e => e.Item2.isSensorConnectionError) >= 3);
            ASI_PAYLOAD_TYPE sensor;
            Assert.True(Source.LANLETRAGetSensorData(new ASI_GSD_INP_PARAM { isExternal = true }, out sensor));
            // The distance stays at the cached 60; the 90 sent during the error is neither cached
            // nor raised as an event.
            Assert.Equal(60u, sensor.uiDistance);
            Assert.Empty(events);

            // Clearing the error lets the held distance of 90 through as an event.
            server.Set("error", 0);
            Wait.Until(() => events.Any(e => e.Item2.isETPrxDistance && e.Item3.uiDistance == 90));
        }

        private static void SendInTwoSegments(Socket service, byte[] block)
        {
            // The first 12 bytes go out alone and the pause keeps them in a separate segment, so
            // the reader must assemble the block across several reads.
            service.Send(block, 0, 12, SocketFlags.None);
            Thread.Sleep(300);
            service.Send(block, 12, block.Length - 12, SocketFlags.None);
        }

        [Fact]
        public async Task BlocksInTwoSegmentsAreTakenWholeAndExportsDoNotWaitForTheNextBlock()
        {
            // A service that sends each block in two segments, and nothing in between.
            TcpListener listener = new TcpListener(IPAddress.Loopback, Source.port);
            listener.Start();
            try
            {
                // Init runs on a task because this thread must accept the connection and send the
                // first block before init can return true.
                Task<bool> init = Task.Run(() => Source.LANLETRAInitServiceInterface(ref callbacks));
                using (Socket service = listener.AcceptSocket())
                {
                    // All other bytes of the 52-byte block stay zero.
                    byte[] block = new byte[52];
                    block[12] = 30; // uiDimTime
                    block[32] = 80; // uiDistance
                    SendInTwoSegments(service, block);
                    Assert.True(await init);
                    // The getter runs on a task so that, if it blocks on the socket waiting for
                    // another block, the 5-second race fails with the message shown.
                    Task<int> dim = Task.Run(() => { int value; Source.LANLETRAGetDimInterval(out value); return value; });
                    Assert.True(await Task.WhenAny(dim, Task.Delay(TimeSpan.FromSeconds(5))) == dim, "the getter waited for a block");
                    Assert.Equal(30, await dim);

                    // Only the distance changes, so an event carrying 90 shows the second split
                    // block was also assembled whole.
                    block[32] = 90;
                    SendInTwoSegments(service, block);
                    Wait.Until(() => !events.IsEmpty);
                    Assert.Equal(90u, events.First().Item3.uiDistance);
                }
            }
            finally
            {
                // Stopping in finally frees the port for the next test even if an assertion
                // throws.
                listener.Stop();
            }
        }

        [Fact]
        public void ServiceStoppingIsReportedAndRecoveryRestoresTheExports()
        {
            Init();
            // Stopping the service must be reported as isServiceStopped; restarting it must raise
            // isETServiceRecovered, after which exports reach the server again.
            StopService();
            Wait.Until(() => errors.Any(e => e.Item2.isServiceStopped));
            StartService();
            Wait.Until(() => events.Any(e => e.Item2.isETServiceRecovered));
            Assert.True(Source.LANLETRAEnableWAL());
            Wait.Until(() => server.State.isWALEnabled);
        }
    }
}
