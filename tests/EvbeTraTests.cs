using Evdavel;
using EvdavelService;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives EvbeTra against the Evdavel service stand-in run in-process. The pipe name is fixed,
    /// so these tests run one at a time (one test class).
    /// </summary>
    public class EvbeTraTests : IDisposable
    {
        private readonly EvdavelServer server = new EvdavelServer();
        /// <summary>
        /// Stop joins the thread that Start creates, so without this flag Dispose would call Stop
        /// on a server that was never started and find that thread null.
        /// </summary>
        private bool serverRunning;
        private readonly EvbeTra client = new EvbeTra();
        /// <summary>
        /// Concurrent queues let callbacks from any thread enqueue safely, and Assert.Equal reads
        /// them back in enqueue order.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<EvbeTra.Setting, object>> successes = new ConcurrentQueue<Tuple<EvbeTra.Setting, object>>();
        private readonly ConcurrentQueue<Tuple<EvbeTra.Setting, EvbeTra.Error>> errors = new ConcurrentQueue<Tuple<EvbeTra.Setting, EvbeTra.Error>>();

        public EvbeTraTests()
        {
            client.OnSuccess = (setting, value) => successes.Enqueue(Tuple.Create(setting, value));
            client.OnError = (setting, error) => errors.Enqueue(Tuple.Create(setting, error));
        }

        public void Dispose()
        {
            client.Close();
            StopService();
        }

        private void StartService()
        {
            server.Start();
            serverRunning = true;
        }

        private void StopService()
        {
            if (serverRunning)
            {
                server.Stop();
                serverRunning = false;
            }
        }

        private void Connect()
        {
            StartService();
            Assert.True(client.Connect());
        }

        [Fact]
        public void ConnectWithoutServiceFails()
        {
            Assert.False(client.Connect());
            Tuple<EvbeTra.Setting, EvbeTra.Error> error = Assert.Single(errors);
            Assert.Equal(EvbeTra.Setting.Connect, error.Item1);
            Assert.Equal(EvbeTra.Error.ErrorType.ConnectionFailed, error.Item2.errorType);
        }

        /// <summary>
        /// Earlier successes are cleared first, so the comparison sees only this set and its get,
        /// each reporting the same setting and value.
        /// </summary>
        private void AssertRoundTrip(Action set, Func<Task<bool>> get, EvbeTra.Setting setting, bool value)
        {
            Wait.Clear(successes);
            set();
            // Result blocks until the getter's reply has been handled, and the two successes are
            // checked after that.
            Assert.Equal(value, get().Result);
            Assert.Equal(new[] { Tuple.Create(setting, (object)value), Tuple.Create(setting, (object)value) }, successes);
        }

        [Fact]
        public void EachSettingRoundTripsThroughTheService()
        {
            Connect();
            // Each setting is switched on and then off, so a value left in the registry by an
            // earlier run cannot make both checks pass.
            foreach (bool on in new[] { true, false })
            {
                AssertRoundTrip(on ? (Action)client.Enable : client.Disable, client.GetEnabled, EvbeTra.Setting.Enabled, on);
                AssertRoundTrip(on ? (Action)client.EnableWAL : client.DisableWAL, client.GetWALEnabled, EvbeTra.Setting.WALEnabled, on);
                AssertRoundTrip(on ? (Action)client.EnableWOA : client.DisableWOA, client.GetWOAEnabled, EvbeTra.Setting.WOAEnabled, on);
                AssertRoundTrip(on ? (Action)client.EnableWithExternalMonitor : client.DisableWithExternalMonitor,
                    client.GetEnabledWithExternalMonitor, EvbeTra.Setting.EnabledWithExternalMonitor, on);
            }
            Assert.Empty(errors);
        }

        [Fact]
        public async Task IntervalsAreClampedAndReadBack()
        {
            Connect();
            // 3 is below the accepted range and 90 is above it, so the set and the get both report
            // the clamped values 5 and 55, not the values passed.
            client.SetPreDimInterval(3);
            Assert.Equal(5, await client.GetPreDimInterval());
            client.SetTimeToLockAfterDimInterval(90);
            Assert.Equal(55, await client.GetTimeToLockAfterDimInterval());
            Assert.Equal(new[]
            {
                Tuple.Create(EvbeTra.Setting.PreDimInterval, (object)5), Tuple.Create(EvbeTra.Setting.PreDimInterval, (object)5),
                Tuple.Create(EvbeTra.Setting.TimeToLockAfterDimInterval, (object)55), Tuple.Create(EvbeTra.Setting.TimeToLockAfterDimInterval, (object)55)
            }, successes);
        }

        [Fact]
        public void GetterWithNothingStoredReportsTheServiceErrorCode()
        {
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Evdavel Labs\\ServiceSettings", false);
            Connect();
            // This task is not awaited, so the test expects the error callback to have run by the
            // time this call returns.
            client.GetPreDimInterval();
            Tuple<EvbeTra.Setting, EvbeTra.Error> error = Assert.Single(errors);
            Assert.Equal(EvbeTra.Setting.PreDimInterval, error.Item1);
            Assert.Equal(EvbeTra.Error.ErrorType.GetOptionFailed, error.Item2.errorType);
            Assert.EndsWith("Error code: 1", error.Item2.message);
            Assert.Empty(successes);
        }

        [Fact]
        public void NextCommandAfterServiceRestartReconnects()
        {
            Connect();
            // Stopping the server closes the client's pipe, so the next command has to detect the
            // dead connection and reconnect. EnableWAL must then succeed with no error reported.
            StopService();
            StartService();
            client.EnableWAL();
            Assert.Equal(Tuple.Create(EvbeTra.Setting.WALEnabled, (object)true), Assert.Single(successes));
            Assert.Empty(errors);
        }

        [Fact]
        public async Task ReplyOfZeroBytesIsCommunicationFailure()
        {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("EvdavelService", PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
            {
                Task service = Task.Run(() =>
                {
                    pipe.WaitForConnection();
                    pipe.Read(new byte[3], 0, 3);
                    pipe.Dispose();
                });
                Assert.True(client.Connect());
                client.Enable();
                // Awaiting the task makes sure the fake server has read the command and closed the
                // pipe before the queues are checked.
                await service;
            }
            Tuple<EvbeTra.Setting, EvbeTra.Error> error = Assert.Single(errors);
            Assert.Equal(EvbeTra.Setting.Enabled, error.Item1);
            Assert.EndsWith("Failed to communicate with the service", error.Item2.message);
            Assert.Empty(successes);
        }

        [Fact]
        public void RunningStateFollowsTheService()
        {
            ConcurrentQueue<bool> states = new ConcurrentQueue<bool>();
            bool background = true;
            // The handler records each state change and clears background as soon as any call
            // arrives on a foreground thread.
            client.OnRunningStateChange = running =>
            {
                background &= Thread.CurrentThread.IsBackground;
                states.Enqueue(running);
            };
            // There is no Connect here, so the state changes come only from the client noticing
            // the service start and stop.
            StartService();
            Wait.Until(() => states.Contains(true));
            // Clearing the queue means only a false reported after StopService can end the next
            // wait.
            Wait.Clear(states);
            StopService();
            Wait.Until(() => states.Contains(false));
            // The watchdog's thread must not keep the host process alive.
            Assert.True(background);
        }
    }
}
