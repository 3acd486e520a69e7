/*
 * A client for a local service, reached over a named pipe in message mode. Each setting method
 * builds a three-byte request (event code, one data byte, status byte), sends it through Transact,
 * and reads back a reply of up to three bytes. It then reports the outcome through OnSuccess or
 * OnError via HandleResultCallback. Transact leaves its outcome in the fields transact_error and
 * pipe_error, so each request must be followed by its own HandleResultCallback before the next
 * request runs. A ServiceWatchdog thread, started by the constructor, polls the Windows service
 * list and raises OnRunningStateChange on the first poll and whenever the watched service's
 * running state changes.
 */
using Microsoft.Win32;
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Evdavel
{
    public class EvbeTra
    {
        /// <summary>
        /// Third byte of the last reply read, which is the service's status code, where 0 means OK.
        /// A failed transaction leaves it unchanged, but HandleResultCallback checks transact_error
        /// first in that case, so the stale value is not consulted.
        /// </summary>
        private byte pipe_error;
        private NamedPipeClientStream pipe;
        /// <summary>
        /// Applies only to the connect wait in Connect; the Write and Read calls in Transact are
        /// given no timeout and block until the service answers or the pipe fails.
        /// </summary>
        private const int pipe_timeout = 5000; // ms
        /// <summary>
        /// Relative path under HKEY_CURRENT_USER used by both registry helpers; CreateSubKey in the
        /// write helper creates the key if it does not exist yet.
        /// </summary>
        private const string registry_key = "SOFTWARE\\Evdavel Labs\\ServiceSettings";

        /// <summary>
        /// Tells callback receivers which option a result refers to; these values are not sent over
        /// the pipe, the EVENT codes are. Connect is used only for connection failures.
        /// </summary>
        public enum Setting : Int32
        {
            Connect = 0,
            Enabled,
            WALEnabled,
            WOAEnabled,
            PreDimInterval,
            TimeToLockAfterDimInterval,
            EnabledWithExternalMonitor
        }

        /// <summary>
        /// The message passed in by each caller is extended by HandleResultCallback with either the
        /// transport error text or the service's numeric error code before OnError receives it.
        /// </summary>
        public class Error
        {
            public enum ErrorType : Int32
            {
                SetOptionFailed,
                GetOptionFailed,
                ConnectionFailed
            }
            public Error(ErrorType errType, string msg)
            {
                this.errorType = errType;
                this.message = msg;
            }
            public ErrorType errorType;
            public string message;
        }

        /// <summary>
        /// The value argument is a boxed bool for on/off settings and a boxed int for the two
        /// intervals, depending on which Convert call the caller used.
        /// </summary>
        public delegate void ReportSucess(Setting setting, object value);
        public delegate void ReportError(Setting setting, Error error);
        public delegate void ReportServiceRunningState(bool serviceIsRunning);

        /// <summary>
        /// Stays null if the constructor's try block fails; Close still works then because its stop
        /// call is wrapped in its own try.
        /// </summary>
        private ServiceWatchdog _watchdog;
        public ReportSucess OnSuccess = null;
        public ReportError OnError = null;
        public ReportServiceRunningState OnRunningStateChange = null;

        /// <summary>
        /// Runs on the watchdog's background thread, so OnRunningStateChange handlers run there and
        /// not on the thread that created this object; the message text is dropped.
        /// </summary>
        private void ServiceWatchdogCb(bool active, string msg)
        {
            this.OnRunningStateChange?.Invoke(active);
        }

        /// <summary>
        /// Empty means the last Transact succeeded; any other text marks a transport failure and
        /// takes priority over pipe_error in HandleResultCallback.
        /// </summary>
        private string transact_error = "";

        /// <summary>
        /// Starts the watchdog with its default 1000 ms interval but does not open the pipe; the
        /// first request connects lazily through Transact. Watchdog failures are swallowed so pipe
        /// requests remain usable.
        /// </summary>
        public EvbeTra()
        {
            try
            {
                _watchdog = new ServiceWatchdog("EvdavelVLS", this.ServiceWatchdogCb);
                this._watchdog.start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true on success; on failure it calls OnError with Setting.Connect and returns
        /// false. A connect that does not finish within pipe_timeout throws a TimeoutException,
        /// which lands in the catch block.
        /// </summary>
        public bool Connect()
        {
            try
            {

                // Only connects to the local machine ("."). Message read mode is set after
                // connecting because ReadMode requires a connected pipe. A pipe from an earlier
                // connection is closed first, so its handle is not left open.
                pipe?.Close();
                pipe = new NamedPipeClientStream(".", "EvdavelService",
                                                 PipeDirection.InOut, PipeOptions.None);
                pipe.Connect(pipe_timeout);
                pipe.ReadMode = PipeTransmissionMode.Message;
                // Reports the same ConnectionFailed error as the catch block, so callers see one
                // failure shape whichever way the connection is lost.
                if (!pipe.IsConnected)
                {
                    if (OnError != null)
                    {
                        OnError(Setting.Connect, new Error(Error.ErrorType.ConnectionFailed,
                            "Could not connect to the service"));
                    }
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                if (OnError != null)
                {
                    OnError(Setting.Connect, new Error(Error.ErrorType.ConnectionFailed,
                    "Could not connect to the service"));
                }
                return false;
            }
        }

        /// <summary>
        /// The pipe and the watchdog are shut down in separate try blocks, so an exception in the
        /// first step, such as a null pipe, does not skip stopping the watchdog. Stopping joins the
        /// watchdog thread, so Close can block for up to one ping interval plus a service scan.
        /// </summary>
        public void Close()
        {
            try
            {
                pipe.Close();
                pipe = null;
            }
            catch
            {
            }
            try
            {
                this._watchdog.stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs Close from the finalizer thread, including the join on the watchdog thread.
        /// </summary>
        ~EvbeTra()
        {
            Close();
        }

        /// <summary>
        /// Writes buffer to pipe, and waits for reply out. Returns no of bytes in out buffer
        /// </summary>
        /// <param name="input">Bytes to write.</param>
        /// <param name="output">Byte array to save the reply into</param>
        /// <returns></returns>
        private Int32 Transact(in byte[] input, out byte[] output)
        {
            // Cleared first so that text left over from an earlier failed request cannot be
            // mistaken for this request's outcome.
            transact_error = "";
            try
            {
                if (pipe == null || !pipe.IsConnected)
                {
                    // Connect reports its own failure through OnError with Setting.Connect, and
                    // the check below then also sets transact_error. A failed reconnect therefore
                    // produces two OnError calls: one for Connect and one for the requested
                    // setting.
                    Connect(); // See if the pipe was disconnected because the service was disabled and enabled again
                }
                if (!pipe.IsConnected)
                {
                    transact_error = "Not connected to the service";
                    output = null;
                    return 0;
                }
                // In message mode one Write sends one message, so the whole request reaches the
                // service as a single unit.
                pipe.Write(input, 0, input.Length);
                // The reply mirrors the request layout: byte 1 carries the result value and byte 2
                // the service's status code.
                output = new byte[3];
                Int32 no_of_bytes_read = pipe.Read(output, 0, output.Length);
                // Zero bytes means the service closed the pipe without replying: that throws, and
                // the catch then reports a communication failure. A 2-byte reply leaves output[2]
                // at 0, so it is treated as OK.
                if (no_of_bytes_read == 0)
                {
                    throw new System.IO.IOException("The service closed the pipe without replying");
                }
                // Only replies that yielded at least one byte get this far, so the status code is
                // recorded just for answered requests.
                pipe_error = output[2];
                return no_of_bytes_read;
            }
            catch
            {
                // Covers write and read failures, the deliberate IOException above, and a null
                // pipe after a failed reconnect. Each of these returns 0 and leaves output null.
                transact_error = "Failed to communicate with the service";
                output = null;
                return 0;
            }
        }

        /// <summary>
        /// Write event ID and data to service, then wait for response.
        /// If response is missing, return 0xff
        /// </summary>
        /// <param name="id">ID of command</param>
        /// <param name="data">Parameters</param>
        /// <returns>Response from command, or 0xff if error</returns>
        private Byte WritePipeSyncAndGetResponse(byte id, byte data)
        {
            // Request layout is [event code, data byte, status]; the client always sends
            // PIPE_ERROR.OK (0) as the status.
            byte[] buf_out = new byte[3];
            byte[] buf_in;
            buf_out[0] = id;
            buf_out[1] = data;
            buf_out[2] = (byte)PIPE_ERROR.OK;
            Int32 no_read = this.Transact(in buf_out, out buf_in);
            // Takes the value byte from the reply. For example, a 3-byte reply {105, 30, 0}
            // returns 30. A failed transaction returns 0 bytes, and a 1-byte reply returns 1; both
            // give 0xff.
            if (no_read >= 2)
            {
                return buf_in[1];
            }
            return 0xff;
        }

        private Int32 GetError()
        {
            return pipe_error;
        }

        private string GetTransactError()
        {
            return transact_error;
        }

        /// <summary>
        /// SetValue with an Int32 stores a DWORD value. The key handle is closed after every write.
        /// </summary>
        private void WriteToRegistryInt(string s_key, Int32 s_value)
        {
            RegistryKey regKey = Registry.CurrentUser.CreateSubKey(registry_key);
            regKey.SetValue(s_key, s_value);
            regKey.Close();
        }

        /// <summary>
        /// If the key is absent, OpenSubKey returns null and reading Name throws. If the value is
        /// absent, GetValue returns the null default and the cast throws. GetValue needs the full
        /// key name, which regKey.Name supplies including the HKEY_CURRENT_USER root.
        /// </summary>
        private Int32 ReadRegistryValueInt(string s_key)
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(registry_key);
            Object s_value = Registry.GetValue(regKey.Name, s_key, null);
            regKey.Close();

            return (Int32)s_value;
        }

        /// <summary>
        /// Picks one outcome in priority order: transport failure, then a nonzero service status,
        /// then success. Example: with pipe_error 2, an Enable call reports "Could not enable HPD.
        /// Error code: 2". Each caller passes a fresh Error, so the appended text never accumulates
        /// across calls.
        /// </summary>
        private void HandleResultCallback(Setting setting, object res, Error error)
        {
            Int32 e = GetError();
            string eString = GetTransactError();
            if (!transact_error.Equals(""))
            {
                error.message += ". " + eString;
                if (this.OnError != null)
                {
                    this.OnError(setting, error);
                }
            }
            else if (e != 0)
            {
                error.message += ". Error code: " + Convert.ToString(e);
                if (this.OnError != null)
                {
                    this.OnError(setting, error);
                }
            }
            else if (this.OnSuccess != null)
            {
                this.OnSuccess(setting, res);
            }
        }

        /// <summary>
        /// Enable and Disable share the HPD_ENABLE code and differ only in the data byte.
        /// Convert.ToBoolean treats any nonzero reply as true, so the 0xff failure value reads as
        /// true; in that case transact_error routes the result to OnError instead.
        /// </summary>
        public void Enable()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_ENABLE, 1);
            HandleResultCallback(Setting.Enabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not enable HPD"));
        }

        public void Disable()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_ENABLE, 0);
            HandleResultCallback(Setting.Enabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not disable HPD"));
        }

        /// <summary>
        /// Unlike Enable and Disable, the WAL and WOA operations use separate enable and disable
        /// event codes, and also send 1 or 0 as the data byte.
        /// </summary>
        public void EnableWAL()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_WAL_ENABLE, 1);
            HandleResultCallback(Setting.WALEnabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not enable WAL"));
        }

        public void DisableWAL()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_WAL_DISABLE, 0);
            HandleResultCallback(Setting.WALEnabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not disable WAL"));
        }

        public void EnableWOA()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_WOA_ENABLE, 1);
            HandleResultCallback(Setting.WOAEnabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not enable WOA"));
        }

        public void DisableWOA()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_WOA_DISABLE, 0);
            HandleResultCallback(Setting.WOAEnabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not disable WOA"));
        }

        /// <summary>
        /// Clamps the value to the range 5 to 55 before the byte cast, so it always fits in one
        /// byte. For example, 3 becomes 5, 70 becomes 55, a negative value becomes 5, and 30 is
        /// sent unchanged.
        /// </summary>
        public void SetPreDimInterval(int time_in_seconds)
        {
            int MIN_PRE_DIM_INTERVAL = 5;
            int MAX_PRE_DIM_INTERVAL = 55;
            if (time_in_seconds < MIN_PRE_DIM_INTERVAL)
            {
                time_in_seconds = MIN_PRE_DIM_INTERVAL;
            }
            else if (time_in_seconds > MAX_PRE_DIM_INTERVAL)
            {
                time_in_seconds = MAX_PRE_DIM_INTERVAL;
            }
            // The reply byte is reported to OnSuccess as an int, typically echoing the interval
            // the service accepted.
            Byte res = WritePipeSyncAndGetResponse((byte)EVENT.HPD_PRE_DIM_INTERVAL, (byte)time_in_seconds);
            HandleResultCallback(Setting.PreDimInterval, Convert.ToInt32(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not set Pre Dim Interval"));
        }

        /// <summary>
        /// Uses the same range of 5 to 55 seconds as the pre-dim interval, for the same reason: the
        /// value must fit in the single data byte.
        /// </summary>
        public void SetTimeToLockAfterDimInterval(int time_in_seconds)
        {
            int MIN_TIME_TO_LOCK_AFTER_DIM_INTERVAL = 5;
            int MAX_TIME_TO_LOCK_AFTER_DIM_INTERVAL = 55;
            if (time_in_seconds < MIN_TIME_TO_LOCK_AFTER_DIM_INTERVAL)
            {
                time_in_seconds = MIN_TIME_TO_LOCK_AFTER_DIM_INTERVAL;
            }
            else if (time_in_seconds > MAX_TIME_TO_LOCK_AFTER_DIM_INTERVAL)
            {
                time_in_seconds = MAX_TIME_TO_LOCK_AFTER_DIM_INTERVAL;
            }
            Byte res = WritePipeSyncAndGetResponse((byte)EVENT.HPD_TIME_TO_LOCK_AFTER_DIM_INTERVAL, (byte)time_in_seconds);
            HandleResultCallback(Setting.TimeToLockAfterDimInterval, Convert.ToInt32(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not set Time to Lock After Dim Interval"));
        }

        /// <summary>
        /// Like Enable and Disable, one event code serves both states, and the data byte 1 or 0
        /// selects which.
        /// </summary>
        public void EnableWithExternalMonitor()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_WITH_EXTERNAL_MONITOR_ENABLE, 1);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not enable HPD with external monitor"));
        }

        public void DisableWithExternalMonitor()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_WITH_EXTERNAL_MONITOR_ENABLE, 0);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.SetOptionFailed, "Could not disable HPD with external monitor"));
        }

        /// <summary>
        /// Whether HPD is enabled
        /// </summary>
        /// <returns>Enabled</returns>
        public Task<bool> GetEnabled()
        {
            // Getters block on pipe I/O and then wrap the result in an already completed Task. The
            // Task is true only for a reply of exactly 1, while the callback uses
            // Convert.ToBoolean. After a transport failure, OnError fires and the Task yields
            // false.
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_GET_ENABLED, 0);
            HandleResultCallback(Setting.Enabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.GetOptionFailed, "Could not get Enabled status"));
            return Task.FromResult(res == 1);
        }

        /// <summary>
        /// Whether WOA is enabled
        /// </summary>
        /// <returns>Enabled</returns>
        public Task<bool> GetWOAEnabled()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_GET_WOA_ENABLED, 0);
            HandleResultCallback(Setting.WOAEnabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.GetOptionFailed, "Could not get WOA status"));
            return Task.FromResult(res == 1);
        }

        /// <summary>
        /// Whether WAL is enabled
        /// </summary>
        /// <returns>Enabled</returns>
        public Task<bool> GetWALEnabled()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_GET_WAL_ENABLED, 0);
            HandleResultCallback(Setting.WALEnabled, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.GetOptionFailed, "Could not get WAL status"));
            return Task.FromResult(res == 1);
        }

        /// <summary>
        /// Get pre dim interval in seconds
        /// </summary>
        /// <returns>Pre dim interval in seconds</returns>
        public Task<int> GetPreDimInterval()
        {
            // After a transport failure, OnError fires and the Task yields 255, the 0xff failure
            // value.
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_GET_PRE_DIM_INTERVAL, 0);
            HandleResultCallback(Setting.PreDimInterval, Convert.ToInt32(res),
                                 new Error(Error.ErrorType.GetOptionFailed, "Could not get Pre Dim Interval"));
            return Task.FromResult((int)res);
        }

        /// <summary>
        /// Get time to lock after dim interval in seconds
        /// </summary>
        /// <returns>Time to lock after dim interval, in seconds</returns>
        public Task<int> GetTimeToLockAfterDimInterval()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_GET_TIME_TO_LOCK_AFTER_DIM_INTERVAL, 0);
            HandleResultCallback(Setting.TimeToLockAfterDimInterval, Convert.ToInt32(res),
                                 new Error(Error.ErrorType.GetOptionFailed, "Could not get Time to Lock After Dim Interval"));
            return Task.FromResult((int)res);
        }

        /// <summary>
        /// Whether HPD is enabled with external monitor
        /// </summary>
        /// <returns>Enabled</returns>
        public Task<bool> GetEnabledWithExternalMonitor()
        {
            Byte res = WritePipeSyncAndGetResponse((Byte)EVENT.HPD_GET_WITH_EXTERNAL_MONITOR_ENABLED, 0);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(res),
                                 new Error(Error.ErrorType.GetOptionFailed, "Could not get Enabled with external monitor status"));
            return Task.FromResult(res == 1);
        }
    }

    /// <summary>
    /// Executes a callback when the state of a service changes
    /// </summary>
    internal class ServiceWatchdog
    {
        /// <summary>
        /// Executes a callback when the state of a service changes
        /// </summary>
        /// <param name="active">Whether service is running or not</param>
        /// <param name="msg">Any message</param>
        public delegate void ServiceStateChange(bool active, string msg);
        /// <summary>
        /// Invoked from the watchdog thread, never from the thread that called start.
        /// </summary>
        private ServiceStateChange _serviceStateChangeCb;
        private string _serviceName;
        private uint _pingIntervalMs;
        private bool _serviceActive;
        private bool _running;
        private Thread _thread;
        /// <summary>
        /// Static, so it is shared by every watchdog instance. It is held around reads and writes
        /// of _running and around thread creation; _serviceActive is accessed without it.
        /// </summary>
        private static readonly System.Object mutex = new System.Object();

        /// <summary>
        /// Periodically pings a service to see if it's running
        /// </summary>
        private void WatchdogThread()
        {
            // Forces a callback on the first poll whatever the stored state is, so the owner
            // learns the initial state.
            bool logStatus = true;
            while (true)
            {
                lock (ServiceWatchdog.mutex)
                {
                    // The flag is checked under the lock and the lock is released before the scan.
                    // A stop therefore takes effect at the next loop iteration, after the current
                    // sleep ends.
                    if (!_running)
                    {
                        break;
                    }
                }
                // If no service with the watched name exists, no callback fires and _serviceActive
                // keeps its previous value.
                foreach (var service in System.ServiceProcess.ServiceController.GetServices())
                {
                    if (service.ServiceName == _serviceName)
                    {
                        System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(_serviceName);
                        if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            // Fires only on transitions after the first poll. Example: polls
                            // seeing running, running, then stopped raise callbacks on the first
                            // poll (true) and the third (false).
                            if (logStatus || !_serviceActive)
                            {
                                this._serviceActive = true;
                                this._serviceStateChangeCb(this._serviceActive, this._serviceName + " is running.");
                            }
                        }
                        else
                        {
                            if (logStatus || this._serviceActive)
                            {
                                this._serviceActive = false;
                                this._serviceStateChangeCb(this._serviceActive, this._serviceName + " is not running.");
                            }
                        }
                    }
                }
                logStatus = false;
                // With the default 1000 ms interval, a state change is noticed about one second
                // after it happens, plus the time the scan takes.
                Thread.Sleep((int)_pingIntervalMs);
            }
        }

        /// <summary>
        /// Constructor for ServiceWatchdog
        /// </summary>
        /// <param name="service_name">Name of service to watch, e.g: "Spooler"</param>
        /// <param name="service_state_change_callback">Callback to execute when the service state changes</param>
        /// <param name="ping_interval_ms">How often the communication with the service should occur, in milliseconds</param>
        public ServiceWatchdog(string service_name, ServiceStateChange service_state_change_callback, uint ping_interval_ms = 1000)
        {
            // Only stores settings; no thread runs until start is called.
            _serviceName = service_name;
            _serviceStateChangeCb = service_state_change_callback;
            _pingIntervalMs = ping_interval_ms;
            _running = false;
        }

        ~ServiceWatchdog()
        {
            this.stop();
        }

        /// <summary>
        /// Start pinging the service, using the thread
        /// </summary>
        public void start()
        {
            // The lock and the flag make start idempotent: a second call returns without creating
            // a second thread.
            lock (ServiceWatchdog.mutex)
            {
                if (_running)
                {
                    return;
                }
                _running = true;

                _thread = new Thread(WatchdogThread);
                // A background thread does not keep the host process alive when the client is
                // never closed.
                _thread.IsBackground = true;
                _thread.Start();
            }
        }

        /// <summary>
        /// Stop pinging the service
        /// </summary>
        public void stop()
        {
            // The flag is cleared under the lock, but Join runs outside it. The thread takes the
            // mutex on every iteration, so joining while holding the lock would block both sides
            // forever.
            lock (ServiceWatchdog.mutex)
            {
                if (!_running)
                {
                    return;
                }
                _running = false;
            }
            if (null != _thread)
            {
                if (_thread.IsAlive)
                {
                    // Waits for the thread's current sleep and scan to finish, so stop can take up
                    // to one ping interval.
                    _thread.Join();
                }
            }
        }

        /// <summary>
        /// Get status of watchdog
        /// </summary>
        /// <returns>true if service is running, false if it is not running</returns>
        public bool is_service_active()
        {
            // Returns the last observed state; it is false until a poll has seen the service
            // running.
            return _serviceActive;
        }
    }

    /// <summary>
    /// Codes are sent as the first request byte. Values are implicit from 100 upward, so
    /// HPD_WAL_ENABLE is 101 and HPD_GET_WITH_EXTERNAL_MONITOR_ENABLED is 113. Inserting or
    /// reordering members shifts every later code.
    /// </summary>
    internal enum EVENT : Byte
    {
        HPD_ENABLE = 100,
        HPD_WAL_ENABLE,
        HPD_WAL_DISABLE,
        HPD_WOA_ENABLE,
        HPD_WOA_DISABLE,
        HPD_PRE_DIM_INTERVAL,
        HPD_TIME_TO_LOCK_AFTER_DIM_INTERVAL,
        HPD_WITH_EXTERNAL_MONITOR_ENABLE,
        HPD_GET_ENABLED,
        HPD_GET_WAL_ENABLED,
        HPD_GET_WOA_ENABLED,
        HPD_GET_PRE_DIM_INTERVAL,
        HPD_GET_TIME_TO_LOCK_AFTER_DIM_INTERVAL,
        HPD_GET_WITH_EXTERNAL_MONITOR_ENABLED
    };

    /// <summary>
    /// Status codes carried in the third byte of requests and replies, numbered from 0.
    /// HandleResultCallback prints any nonzero value as a number, so WINREG_WRITE_ERROR appears as
    /// "Error code: 2".
    /// </summary>
    internal enum PIPE_ERROR : Byte
    {
        OK,
        WINREG_READ_ERROR,
        WINREG_WRITE_ERROR,
        WRONG_INPUT_BUFFER_SIZE,
        OTHER_ERROR
    };
}
