// Stand-in for the presence service and the sensor behind it, which TellaVik.Source reaches on
// 127.0.0.1 port 2007. On each connection it sends its whole state as one ASI_APP_SERVICE_PARAM
// packet, then again every 200 ms; it takes the option fields of the packets the DLL sends. Its
// sensor and system fields change only by Set: lines "name value" on its standard input.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TellaVik;

namespace PresenceService
{
    public class PresenceServer
    {
        private ASI_APP_SERVICE_PARAM state = new ASI_APP_SERVICE_PARAM
        {
            uiDimTime = 10,
            uiLockAfterDimTime = 20,
            uiDistance = 60,
            isDetected = true,
            uiConfidence = 100,
            uiNoOfFaces = 1
        };
        private readonly object sync = new object();
        private TcpListener listener;
        private Socket client;
        private Thread thread;
        private volatile bool running;

        /// <summary>
        /// A copy of the whole state, as the next packet will carry it.
        /// </summary>
        public ASI_APP_SERVICE_PARAM State
        {
            get
            {
                lock (sync)
                {
                    return state;
                }
            }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Source.port);
            listener.Start();
            running = true;
            thread = new Thread(Serve);
            thread.Start();
        }

        /// <summary>
        /// Closes the connection and the listener; Start serves a new connection again.
        /// </summary>
        public void Stop()
        {
            running = false;
            listener.Stop();
            lock (sync)
            {
                client?.Close();
            }
            thread.Join();
        }

        /// <summary>
        /// Sets one sensor or system field. Returns false for a name it does not know.
        /// </summary>
        public bool Set(string name, uint value)
        {
            lock (sync)
            {
                switch (name)
                {
                    case "distance": state.uiDistance = value; break;
                    case "detected": state.isDetected = value != 0; break;
                    case "confidence": state.uiConfidence = value; break;
                    case "faces": state.uiNoOfFaces = value; break;
                    case "locked": state.isSystemLocked = value != 0; break;
                    case "waked": state.isSystemWaked = value != 0; break;
                    case "monitors": state.uiNoOfExtMonitor = value; break;
                    case "error": state.uiSvcErrorCodes = value; break;
                    default: return false;
                }
                return true;
            }
        }

        private void Serve()
        {
            while (running)
            {
                try
                {
                    using (Socket socket = listener.AcceptSocket())
                    {
                        lock (sync)
                        {
                            client = socket;
                        }
                        new Thread(() => Receive(socket)) { IsBackground = true }.Start();
                        while (running)
                        {
                            socket.Send(ToPacket(State));
                            Thread.Sleep(200);
                        }
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void Receive(Socket socket)
        {
            try
            {
                BinaryReader reader = new BinaryReader(new NetworkStream(socket));
                while (true)
                {
                    ASI_APP_SERVICE_PARAM sent = FromPacket(reader);
                    lock (sync)
                    {
                        state.uiDistanceThld_Leave = sent.uiDistanceThld_Leave;
                        state.uiDistanceThld_Appr = sent.uiDistanceThld_Appr;
                        state.uiMotionThld = sent.uiMotionThld;
                        state.uiDimTime = sent.uiDimTime;
                        state.uiLockAfterDimTime = sent.uiLockAfterDimTime;
                        state.isWALEnabled = sent.isWALEnabled;
                        state.isS0i3FeatureEnabled = sent.isS0i3FeatureEnabled;
                        state.isWOAEnabled = sent.isWOAEnabled;
                        state.isWALWithExtMonitorEnabled = sent.isWALWithExtMonitorEnabled;
                        state.isPresenceAwareEnabled = sent.isPresenceAwareEnabled;
                        state.isWOAWithExtMonitorEnabled = sent.isWOAWithExtMonitorEnabled;
                    }
                    Console.WriteLine("took: leave {0} appr {1} motion {2} dim {3} lock {4} WAL {5} S0i3 {6} WOA {7} WAL_Ex {8} PresenceAware {9} WOA_Ex {10}",
                        sent.uiDistanceThld_Leave, sent.uiDistanceThld_Appr, sent.uiMotionThld, sent.uiDimTime, sent.uiLockAfterDimTime,
                        sent.isWALEnabled, sent.isS0i3FeatureEnabled, sent.isWOAEnabled, sent.isWALWithExtMonitorEnabled,
                        sent.isPresenceAwareEnabled, sent.isWOAWithExtMonitorEnabled);
                }
            }
            catch (Exception)
            {
                // The connection closed.
            }
        }

        /// <summary>
        /// The 52 bytes of the struct as Source.cs copies it: the fields in declaration order, each
        /// uint 4 bytes little-endian, each bool 1 byte, and 3 zero bytes before uiDistance.
        /// </summary>
        private static byte[] ToPacket(ASI_APP_SERVICE_PARAM p)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(p.uiDistanceThld_Leave);
            writer.Write(p.uiDistanceThld_Appr);
            writer.Write(p.uiMotionThld);
            writer.Write(p.uiDimTime);
            writer.Write(p.uiLockAfterDimTime);
            writer.Write(p.isWALEnabled);
            writer.Write(p.isS0i3FeatureEnabled);
            writer.Write(p.isWOAEnabled);
            writer.Write(p.isWALWithExtMonitorEnabled);
            writer.Write(p.isPresenceAwareEnabled);
            writer.Write(p.isWOAWithExtMonitorEnabled);
            writer.Write(p.isSystemLocked);
            writer.Write(p.isSystemWaked);
            writer.Write(p.isDetected);
            writer.Write(new byte[3]);
            writer.Write(p.uiDistance);
            writer.Write(p.uiConfidence);
            writer.Write(p.uiNoOfFaces);
            writer.Write(p.uiNoOfExtMonitor);
            writer.Write(p.uiSvcErrorCodes);
            return stream.ToArray();
        }

        private static ASI_APP_SERVICE_PARAM FromPacket(BinaryReader reader)
        {
            ASI_APP_SERVICE_PARAM p = new ASI_APP_SERVICE_PARAM();
            p.uiDistanceThld_Leave = reader.ReadUInt32();
            p.uiDistanceThld_Appr = reader.ReadUInt32();
            p.uiMotionThld = reader.ReadUInt32();
            p.uiDimTime = reader.ReadUInt32();
            p.uiLockAfterDimTime = reader.ReadUInt32();
            p.isWALEnabled = reader.ReadBoolean();
            p.isS0i3FeatureEnabled = reader.ReadBoolean();
            p.isWOAEnabled = reader.ReadBoolean();
            p.isWALWithExtMonitorEnabled = reader.ReadBoolean();
            p.isPresenceAwareEnabled = reader.ReadBoolean();
            p.isWOAWithExtMonitorEnabled = reader.ReadBoolean();
            p.isSystemLocked = reader.ReadBoolean();
            p.isSystemWaked = reader.ReadBoolean();
            p.isDetected = reader.ReadBoolean();
            reader.ReadBytes(3);
            p.uiDistance = reader.ReadUInt32();
            p.uiConfidence = reader.ReadUInt32();
            p.uiNoOfFaces = reader.ReadUInt32();
            p.uiNoOfExtMonitor = reader.ReadUInt32();
            p.uiSvcErrorCodes = reader.ReadUInt32();
            return p;
        }
    }

    public class Program
    {
        public static void Main()
        {
            PresenceServer server = new PresenceServer();
            server.Start();
            Console.WriteLine("Presence service stand-in on 127.0.0.1 port 2007. Type \"name value\" to change a reading");
            Console.WriteLine("(distance, detected, confidence, faces, locked, waked, monitors, error); end the input to stop.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                uint value;
                if (words.Length != 2 || !uint.TryParse(words[1], out value) || !server.Set(words[0], value))
                {
                    Console.WriteLine("usage: distance|detected|confidence|faces|locked|waked|monitors|error NUMBER");
                }
            }
            server.Stop();
        }
    }
}
