// Stand-in for the Evdavel service. It registers as EvdavelVLS with the service-manager stand-in
// (stubs/Windows/ServiceController.cs), serves the pipe EvdavelService one client at a time, and
// keeps each setting as an Int32 under the registry key that EvbeTra names.
using Evdavel;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace EvdavelService
{
    public class EvdavelServer
    {
        private const string registry_key = "SOFTWARE\\Evdavel Labs\\ServiceSettings";
        private static readonly string service_file = Path.Combine(Path.GetTempPath(), "services", "EvdavelVLS");
        private readonly object sync = new object();
        private NamedPipeServerStream pipe;
        private Thread thread;
        private bool running;

        public void Start()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(service_file));
            File.WriteAllText(service_file, Process.GetCurrentProcess().Id.ToString());
            running = true;
            thread = new Thread(Serve);
            thread.Start();
        }

        public void Stop()
        {
            lock (sync)
            {
                running = false;
                pipe?.Dispose();
            }
            thread.Join();
            File.WriteAllText(service_file, "");
        }

        private void Serve()
        {
            while (true)
            {
                lock (sync)
                {
                    if (!running)
                    {
                        return;
                    }
                    pipe = new NamedPipeServerStream("EvdavelService", PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
                }
                try
                {
                    pipe.WaitForConnection();
                    byte[] request = new byte[16];
                    int length;
                    while ((length = pipe.Read(request, 0, request.Length)) > 0)
                    {
                        byte[] reply = Answer(request, length);
                        Console.WriteLine("request {0} {1} ({2} bytes) -> {3} {4}", (EVENT)request[0], request[1], length, reply[1], (PIPE_ERROR)reply[2]);
                        pipe.Write(reply, 0, reply.Length);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (IOException)
                {
                }
                pipe.Dispose();
            }
        }

        /// <summary>
        /// A set command stores its data byte and replies with it; the matching get command replies
        /// with what is stored.
        /// </summary>
        private static byte[] Answer(byte[] request, int length)
        {
            byte[] reply = { request[0], 0, (byte)PIPE_ERROR.OK };
            if (length != 3)
            {
                reply[2] = (byte)PIPE_ERROR.WRONG_INPUT_BUFFER_SIZE;
                return reply;
            }
            EvbeTra.Setting setting;
            switch ((EVENT)request[0])
            {
                case EVENT.HPD_ENABLE:
                case EVENT.HPD_GET_ENABLED:
                    setting = EvbeTra.Setting.Enabled;
                    break;
                case EVENT.HPD_WAL_ENABLE:
                case EVENT.HPD_WAL_DISABLE:
                case EVENT.HPD_GET_WAL_ENABLED:
                    setting = EvbeTra.Setting.WALEnabled;
                    break;
                case EVENT.HPD_WOA_ENABLE:
                case EVENT.HPD_WOA_DISABLE:
                case EVENT.HPD_GET_WOA_ENABLED:
                    setting = EvbeTra.Setting.WOAEnabled;
                    break;
                case EVENT.HPD_PRE_DIM_INTERVAL:
                case EVENT.HPD_GET_PRE_DIM_INTERVAL:
                    setting = EvbeTra.Setting.PreDimInterval;
                    break;
                case EVENT.HPD_TIME_TO_LOCK_AFTER_DIM_INTERVAL:
                case EVENT.HPD_GET_TIME_TO_LOCK_AFTER_DIM_INTERVAL:
                    setting = EvbeTra.Setting.TimeToLockAfterDimInterval;
                    break;
                case EVENT.HPD_WITH_EXTERNAL_MONITOR_ENABLE:
                case EVENT.HPD_GET_WITH_EXTERNAL_MONITOR_ENABLED:
                    setting = EvbeTra.Setting.EnabledWithExternalMonitor;
                    break;
                default:
                    reply[2] = (byte)PIPE_ERROR.OTHER_ERROR;
                    return reply;
            }
            if (request[0] < (byte)EVENT.HPD_GET_ENABLED)
            {
                try
                {
                    RegistryKey key = Registry.CurrentUser.CreateSubKey(registry_key);
                    key.SetValue(setting.ToString(), (Int32)request[1], RegistryValueKind.DWord);
                    key.Close();
                }
                catch (Exception)
                {
                    reply[2] = (byte)PIPE_ERROR.WINREG_WRITE_ERROR;
                    return reply;
                }
            }
            object value = Registry.GetValue("HKEY_CURRENT_USER\\" + registry_key, setting.ToString(), null);
            if (value == null)
            {
                reply[2] = (byte)PIPE_ERROR.WINREG_READ_ERROR;
                return reply;
            }
            reply[1] = (byte)(Int32)value;
            return reply;
        }
    }

    public class Program
    {
        public static void Main()
        {
            EvdavelServer server = new EvdavelServer();
            server.Start();
            Console.WriteLine("Evdavel service stand-in: running as EvdavelVLS on the pipe EvdavelService; end the input to stop.");
            while (Console.ReadLine() != null)
            {
            }
            server.Stop();
        }
    }
}
